using System;
using System.IO;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Operating system functions used by the database: file system or isolated storage
    /// </summary>
    public interface IStorage : IDisposable
    {
        void DeleteFile(string file);

        bool DirectoryExists(string path);

        bool FileExists(string path);

        void CreateDirectory(string path);

        IStorageStream StreamFactory(string path, FileMode fileMode, FileAccess fileAccess);

        void CopyDirectory(string sourceDir, string destDir);

        void DeleteDirectory(string dir);

        void CopyStream(IStorageStream source, IStorageStream destination);
    }
}
