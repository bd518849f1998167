namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Logic shared by every storage
    /// </summary>
    public abstract class BaseStorageLogic
    {
        /// <summary>
        /// Copies source from its current position to its end into destination at its current position
        /// </summary>
        /// <param name="source">Stream to read</param>
        /// <param name="destination">Stream to write</param>
        public void CopyStream(IStorageStream source, IStorageStream destination)
        {
            byte[] buffer = new byte[4096];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, count);
            }
        }
    }
}
