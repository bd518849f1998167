/*
 * Opens a file in the user's domain isolated storage through FileStreamAdapter, and disposes that
 * store when the file is closed.
 */
using System.IO;
using System.IO.IsolatedStorage;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Uses a file of the user's isolated storage, through a store of its own
    /// </summary>
    internal class IsolatedStorageAdapter : FileStreamAdapter
    {
        private readonly IsolatedStorageFile _store;

        public IsolatedStorageAdapter(string path, FileMode fileMode, FileAccess fileAccess)
            : this(IsolatedStorageFile.GetUserStoreForDomain(), path, fileMode, fileAccess)
        {
        }

        /// <summary>
        /// The stream and the adapter share one store, so disposing it in Close releases the store
        /// the stream used.
        /// </summary>
        private IsolatedStorageAdapter(IsolatedStorageFile store, string path, FileMode fileMode, FileAccess fileAccess)
            : base(new IsolatedStorageFileStream(path, fileMode, fileAccess, store))
        {
            _store = store;
        }

        public override void Close()
        {
            // The stream is closed before its store is disposed.
            base.Close();
            _store.Dispose();
        }
    }
}
