using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Threading;
using System.Text;
using System.Globalization;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// The Ninja database
    /// </summary>
    public sealed class NinjaDbPro : IDisposable
    {
        #region "Constants and fields"

        /// <summary>
        /// The version length
        /// </summary>
        private const int VERSION_LENGTH = 8;

        /// <summary>
        /// The database state length
        /// </summary>
        private const int DATABASE_STATE_LENGTH = 1;

        /// <summary>
        /// The index state length
        /// </summary>
        private const int INDEX_STATE_LENGTH = 1;

        /// <summary>
        /// The primary key length after the type byte: TableId (4) + PrimaryKey (8) + DataOffset (8) = 20
        /// </summary>
        private const int PRIMARY_KEY_LENGTH = 20;

        /// <summary>
        /// The foreign key length after the type byte: ParentTableId (4) + ChildTableId (4) + ParentPrimaryKeyValue (8) + ChildPrimaryKeyValue (8) + ParentOffset (8) + ChildOffset (8) = 40
        /// </summary>
        private const int FOREIGN_KEY_LENGTH = 40;

        /// <summary>
        /// Indicates if license has been checked for this run of program
        /// </summary>
        private bool _licenseChecked;

        /// <summary>
        /// Indicates if a rollback was done to open the database. 
        /// This is used to avoid rollback operations inside of the OpenDatabase() operation when a previous 
        /// rollback was done from using an open transaction prior to this operation.
        /// </summary>
        private bool _inRollback;

        /// <summary>
        /// Length of the tables definition section
        /// </summary>
        private int _tablesDefinitionLength;

        /// <summary>
        /// Length of the tables references section
        /// </summary>
        private int _tablesReferencesLength;

        /// <summary>
        /// Length of the unused spaces section
        /// </summary>
        private int _unusedSpacesLength;

        /// <summary>
        /// The index cache
        /// </summary>
        private IndexCache _indexCache;

        /// <summary>
        /// Stores current PrimaryKey while Rollback is made.
        /// It avoids deserialization of primary key when IndexCache is used.
        /// </summary>
        private PrimaryKey _currentPrimaryKey;

        /// <summary>
        /// Stores current ForeignKey while Rollback is made.
        /// It avoids deserialization of foreign key when IndexCache is used.
        /// </summary>
        private ForeignKey _currentForeignKey;

        /// <summary>
        /// The database directory
        /// </summary>
        private readonly string _databaseDirectory;

        /// <summary>
        /// The database name
        /// </summary>
        private readonly string _databaseName;

        /// <summary>
        /// Storage used to access operating system functions
        /// </summary>
        private IStorage _storage;

        /// <summary>
        /// Lock used to make database operations thread safe
        /// </summary>
        private static readonly object _locker = new object();

        #endregion

        #region "Constructors and Destructors"

        /// <summary>
        /// Initializes a new instance of the <see cref="NinjaDbPro"/> class.
        /// </summary>
        /// <param name="databaseDirectory">The database directory.</param>
        /// <param name="databaseName">Name of the database.</param>
        public NinjaDbPro(string databaseDirectory, string databaseName)
        {
            // The directory and name are only stored here; nothing touches storage until
            // OpenDatabase, so a database can be built and configured before any file exists.
            _databaseDirectory = databaseDirectory;
            _databaseName = databaseName;

            // SetVersion must run first because SetDatabaseAssemblyVersion parses the Version
            // string it produces.
            SetVersion();
            SetDatabaseAssemblyVersion();

            // Plain is only the default for new writes. Each record carries its own format byte,
            // so records written under another DataFormat can still be read after this changes.
            DataFormat = EncodingFormat.Plain;
            EncryptionPassword = String.Empty;
            EncryptionSalt = "PasswordSalt";
            IsDatabaseOpen = false;

            _serializer = new TortaliaSoftware.Serialization.Serializer();
            _constraintLogic = new ConstraintLogic();

            _encryptor = new TortaliaSoftware.Serialization.Encryption();
            _compressor = new TortaliaSoftware.Serialization.Compression();

            _tablesId = new Dictionary<Type, int>();
            _tablesReferences = new Dictionary<int, List<int>>();
            // IndexLogic and ExportSchemaLogic get this instance, so they can call back into it;
            // they must be created after the dictionaries above.
            _indexLogic = new IndexLogic(this);
            _exportSchemaLogic = new ExportSchemaLogic(this);

            //Default key sizes
            EncryptionKeySize = 128;
            EncryptionBlockSize = 128;
        }

        /// <summary>
        /// Sets the version by parsing the AssemblyName and FullName
        /// </summary>
        private void SetVersion()
        {
            string assemblyFullName = Assembly.GetExecutingAssembly().FullName;

            if (assemblyFullName != null)
            {
                string versionString = assemblyFullName.Split(new[]{'='})[1];
                Version = versionString.Split(new[] { ',' })[0];
                int lastDot = Version.LastIndexOf(".");
                Version = Version.Substring(0, lastDot);
            }
        }

        /// <summary>
        /// Sets the assembly version and file version for the DLL.
        /// The databaseFileVersion is also set because this is first time database is created
        /// </summary>
        private void SetDatabaseAssemblyVersion()
        {
            // A second segment is dropped here: "1.2.3" becomes "1.2", parsed as 1.2m. The
            // invariant culture keeps '.' as the decimal separator on every device locale.
            int lastDot = Version.LastIndexOf(".");
            DatabaseAssemblyVersion = Convert.ToDecimal(Version.Substring(0, lastDot), CultureInfo.InvariantCulture);
        }
        #endregion

        #region "Public Methods"

        /// <summary>
        /// Gets the next primary key value for the type.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <returns></returns>
        public long GetNextPrimaryKeyValue<T>() where T : class, new()
        {
            // The lock keeps a concurrent Save from handing out the same key value.
            lock (_locker)
            {
                CheckIsOpened();
                return GetNextPrimaryKeyValue(typeof(T));
            }
        }

        /// <summary>
        /// Saves the schema.
        /// </summary>
        /// <param name="schemaClasses">The schema classes.</param>
        public void SaveSchema(List<SchemaClass> schemaClasses)
        {
            // No lock and no open check: schema export works on a closed database.
            _exportSchemaLogic.SaveSchema(schemaClasses);
        }

        /// <summary>
        /// Flushes the index and data files.
        /// </summary>
        public void Flush()
        {
            // Only flushes streams that are already open; no data or index bytes are rewritten.
            lock (_locker)
            {
                CheckIsOpened();

                if (_indexFileStream != null)
                {
                    _indexFileStream.Flush();
                }

                if (_dataFileStream != null)
                {
                    _dataFileStream.Flush();
                }
            }
        }

        /// <summary>
        /// Backups the database directory.  The database must be closed.
        /// </summary>
        /// <param name="backupNumber">The backup number.</param>
        public void Backup(int backupNumber)
        {
            lock (_locker)
            {
                // Copying the directory while streams are open could capture half-written data and
                // index files, so backup and restore need a closed database.
                if (IsDatabaseOpen)
                {
                    throw new NinjaDbProException("Close the database before doing a backup.");
                }

                // GetBackupDir returns a bare name, not a path, so where the backup goes depends
                // on how Storage resolves relative names.
                Storage.CopyDirectory(DatabaseDirectory, GetBackupDir(backupNumber));
            }
        }

        /// <summary>
        /// Restores the database directory from a backup.  The database must be closed.
        /// </summary>
        /// <param name="backupNumber">The backup number.</param>
        public void Restore(int backupNumber)
        {
            lock (_locker)
            {
                if (IsDatabaseOpen)
                {
                    throw new NinjaDbProException("Close the database before doing a restore.");
                }

                // This overwrites the live database files with the backup copy; any changes made
                // since that backup are lost.
                Storage.CopyDirectory(GetBackupDir(backupNumber), DatabaseDirectory);
            }
        }

        /// <summary>
        /// Deletes a backup.
        /// </summary>
        /// <param name="backupNumber">The backup number.</param>
        public void DeleteBackup(int backupNumber)
        {
            lock (_locker)
            {
                // The database may be open here; only the backup directory is removed.
                Storage.DeleteDirectory(GetBackupDir(backupNumber));
            }
        }

        /// <summary>
        /// Exports all records of a table to xml.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <returns>The xml string</returns>
        public string ExportTableToXml<T>() where T : class, new()
        {
            lock (_locker)
            {
                // LoadAll reads only the top-level records without their parent and child trees,
                // so the XML holds no relationships.
                var list = LoadAll<T>();
                string xml;

                using (var writer = new StringWriter())
                {
                    var serializer = new XmlSerializer(list.GetType());
                    serializer.Serialize(writer, list);
                    writer.Flush();
                    xml = writer.GetStringBuilder().ToString();
                    // Close is redundant inside the using block, and closing a StringWriter does
                    // not discard text already read from its builder.
                    writer.Close();
                }

                return xml;
            }
        }

        /// <summary>
        /// Imports records of a table from xml.  Records are always inserted.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="xmlString">The xml string.</param>
        public void ImportTableFromXml<T>(string xmlString) where T : class, new()
        {
            lock (_locker)
            {
                var list = new List<T>();

                using (var reader = new StringReader(xmlString))
                {
                    // DTD processing is prohibited and no resolver is set, so the imported string
                    // cannot pull in external entities or files.
                    var settings = new XmlReaderSettings
                                       {
                                           DtdProcessing = DtdProcessing.Prohibit,
                                           XmlResolver = null
                                       };

                    using (var xmlReader = XmlReader.Create(reader, settings))
                    {
                        var serializer = new XmlSerializer(list.GetType());
                        // The XML root must be the one XmlSerializer writes for List<T>, as
                        // ExportTableToXml produces; any other root throws before anything is
                        // saved.
                        list = (List<T>)serializer.Deserialize(xmlReader);
                    }

                    reader.Close();
                }

                // ForceInsert makes every record an insert keeping its imported key value. The
                // finally block resets it even when Save throws; otherwise later saves would keep
                // inserting.
                try
                {
                    ForceInsert = true;
                    Save(list);
                }
                finally
                {
                    ForceInsert = false;
                }
            }
        }

        /// <summary>
        /// Checks if the database files exist.
        /// </summary>
        /// <returns></returns>
        public bool DoesDatabaseExist()
        {
            // Existence only needs one of the two files; OpenDatabase opens or creates whichever
            // is missing.
            return Storage.DirectoryExists(DatabaseDirectory) &&
                   (Storage.FileExists(DataFilePath) || Storage.FileExists(IndexFilePath));
        }

        /// <summary>
        /// Exports the schema.
        /// </summary>
        /// <returns></returns>
        public List<SchemaClass> ExportSchema()
        {
            lock (_locker)
            {
                return _exportSchemaLogic.GetSchema();
            }
        }

        /// <summary>
        /// Begins a transaction.
        /// </summary>
        public void BeginTransaction()
        {
            lock (_locker)
            {
                // Only one transaction may be open; there is no nesting.
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Transaction already open.");
                }

                // Entries left from an earlier transaction would make FindInTransactionCache treat
                // stale offsets as reusable.
                _transactionCache.Clear();
                // The Transaction state byte is written by ForceUpdateIndexFile, before the
                // snapshot below. After a crash OpenDatabase sees this byte and rolls back from
                // the .ntl copy.
                _databaseState = DatabaseState.Transaction;
                // Rewriting the index applies pending deletes and offset moves first, so the
                // snapshot is a compacted, consistent index file.
                ForceUpdateIndexFile(false);

                // The copy starts at offset 0, so the snapshot includes the header with the
                // Transaction state byte; restoring it and then writing Open keeps the state byte
                // right.
                _indexFileStream.Seek(0, SeekOrigin.Begin);
                using (var copyStream = _storage.StreamFactory(IndexFileCopyPath, FileMode.Create, FileAccess.Write))
                {
                    _storage.CopyStream(_indexFileStream, copyStream);
                }

                // The flag is set only after the snapshot exists. If the copy throws, no
                // transaction is recorded as open and no rollback uses a partial .ntl file.
                IsTransactionOpen = true;
            }
        }

        /// <summary>
        /// Begins a bulk operation.
        /// </summary>
        public void BeginBulkOperation()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Transaction already open.");
                }

                _transactionCache.Clear();
                _databaseState = DatabaseState.Transaction;

                // With nothing pending, writing the state byte alone is enough and skips the full
                // index rewrite; this is what makes a bulk start cheaper than BeginTransaction.
                if (NothingDeletedOrMoved())
                {
                    WriteDatabaseState(_databaseState);
                }
                else
                {
                    ForceUpdateIndexFile(false);
                }

                _indexFileStream.Seek(0, SeekOrigin.Begin);
                using (var copyStream = _storage.StreamFactory(IndexFileCopyPath, FileMode.Create, FileAccess.Write))
                {
                    _storage.CopyStream(_indexFileStream, copyStream);
                }

                IsTransactionOpen = true;
            }
        }

        /// <summary>
        /// Commits a bulk operation.
        /// </summary>
        public void CommitBulkOperation()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (!IsTransactionOpen)
                {
                    throw new NinjaDbProException("No open transaction.");
                }

                // The flag is cleared before the index rewrite below, so ForceUpdateIndexFile
                // takes the non-transaction path and recalculates unused spaces.
                IsTransactionOpen = false;
                _transactionCache.Clear();
                // Once the .ntl copy is deleted there is nothing to roll back to; the commit is
                // final from this point even if later steps throw.
                _storage.DeleteFile(IndexFileCopyPath);
                _databaseState = DatabaseState.Open;
                _indexLogic.SaveAllDirtyIndexes();
                Flush();
                // Clearing the list drops the FreeOnRollback entries made during the bulk
                // operation; free space is rebuilt on the next ReCalculateUnusedSpace or unclean
                // open.
                _unusedSpaces.Clear();

                if (NothingDeletedOrMoved())
                {
                    WriteDatabaseState(_databaseState);
                }
                else
                {
                    ForceUpdateIndexFile(false);
                }
            }
        }

        /// <summary>
        /// Rollbacks a bulk operation.
        /// </summary>
        public void RollbackBulkOperation()
        {
            // A bulk operation shares its snapshot file and state with transactions, so rollback
            // is the same.
            RollbackTransaction();
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void CommitTransaction()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (!IsTransactionOpen)
                {
                    throw new NinjaDbProException("No open transaction.");
                }

                // The order matters: the flag drops first so dirty index saves and the index
                // rewrite behave as non-transaction writes; the .ntl file is deleted before the
                // state returns to Open.
                IsTransactionOpen = false;
                Flush();
                _transactionCache.Clear();
                _storage.DeleteFile(IndexFileCopyPath);
                _databaseState = DatabaseState.Open;
                _indexLogic.SaveAllDirtyIndexes();
                // Recalculation writes the Open state byte as part of the index rewrite, so a
                // crash before this line still shows Transaction and rolls back even though the
                // .ntl copy may be gone.
                ReCalculateUnusedSpace();
            }
        }

        /// <summary>
        /// Recalculates the unused space in the data file.
        /// </summary>
        public void ReCalculateUnusedSpace()
        {
            // The free list is rebuilt from the primary keys, which replaces every FreeOnRollback
            // and IndexPadding entry with the gaps actually present in the data file.
            CalculateUnusedSpaces();
            ForceUpdateIndexFile(false);
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        public void RollbackTransaction()
        {
            lock (_locker)
            {
                // The caches are cleared before the open check, so they are dropped even when
                // rollback then throws because no transaction is open.
                _indexLogic.ClearIndexCache();
                _simpleCache.ClearCache();

                CheckIsOpened();

                if (!IsTransactionOpen)
                {
                    throw new NinjaDbProException("No open transaction.");
                }

                _indexFileStream.Seek(0, SeekOrigin.Begin);
                // The flag is cleared before OpenDatabase runs below; otherwise the re-open would
                // see an open transaction and try to roll back again.
                IsTransactionOpen = false;

                _indexFileStream.Close();
                // FileMode.Create truncates the index, so the snapshot replaces it completely;
                // index entries written after BeginTransaction are dropped.
                _indexFileStream = _storage.StreamFactory(IndexFilePath, FileMode.Create, FileAccess.ReadWrite);

                using (var copyStream = _storage.StreamFactory(IndexFileCopyPath, FileMode.Open, FileAccess.Read))
                {
                    _storage.CopyStream(copyStream, _indexFileStream);
                }

                _storage.DeleteFile(IndexFileCopyPath);

                _databaseState = DatabaseState.Open;
                // The restored snapshot still has the Transaction state byte; Open is written
                // before the re-open so it is not taken for a crashed transaction.
                WriteDatabaseState(_databaseState);

                // The FreeOnRollback spaces mark records written during the transaction. They are
                // taken before the re-open, which clears the in-memory list, and become free space
                // afterwards.
                var spacesForRollback = GetUnusedSpacesForRollback();

                _indexCache = null;
                _transactionCache.Clear();
                // Link deletions queued during the transaction belong to the discarded index.
                _foreignKeysToDelete.Clear();

                _indexFileStream.Close();
                _dataFileStream.Close();
                IsDatabaseOpen = false;

                // The flag stops OpenDatabase from treating the Open state byte as an unclean
                // shutdown and running the corruption scan.
                _inRollback = true;
                OpenDatabase();
                _inRollback = false;

                // Each space written during the transaction is merged with adjacent Normal spaces,
                // so the data written and then discarded becomes reusable.
                if (spacesForRollback.Count > 0)
                {
                    foreach (var space in spacesForRollback)
                    {
                        ConvertToNormalUnusedSpace(space);
                    }

                    ForceUpdateIndexFile(false);
                }
            }
        }

        /// <summary>
        /// Gets an index by name.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <returns></returns>
        public IIndex GetIndex<T>(string indexName) where T : class, new()
        {
            lock (_locker)
            {
                // Null and empty are both rejected, although the exception type names only null.
                if (String.IsNullOrEmpty(indexName))
                {
                    throw new ArgumentNullException("indexName");
                }

                CheckIsOpened();

                var type = typeof(T);
                // Registering an unknown type writes a new table id and rewrites the index file,
                // so this lookup is not read-only.
                RegisterTable(type);
                var tableId = GetTableId(type);
                return _indexLogic.GetIndex(tableId, indexName);
            }
        }

        /// <summary>
        /// Searches a full text index by a regular expression.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="searchRegex">The search regex.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, string>> SearchByRegex<T>(string indexName, Regex searchRegex) where T : class, new()
        {
            lock (_locker)
            {
                // The cast gives null both when the name is unknown and when the index is not
                // full-text; both give the same error.
                var index = GetIndex<T>(indexName) as FullTextIndex<T>;

                if (index == null)
                {
                    throw new NinjaDbProException("FullTextIndex not found " + indexName);
                }

                // Lazily loaded record values are reset so that the results reflect the current
                // data rather than objects cached by an earlier query.
                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return index.SearchByRegex(searchRegex);
            }
        }

        /// <summary>
        /// Searches a full text index for a phrase.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="phrase">The phrase.</param>
        /// <param name="ignoreCase">If set to <c>true</c> case is ignored.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, string>> SearchPhrase<T>(string indexName, string phrase, bool ignoreCase) where T : class, new()
        {
            lock (_locker)
            {
                var index = GetIndex<T>(indexName) as FullTextIndex<T>;

                if (index == null)
                {
                    throw new NinjaDbProException("FullTextIndex not found " + indexName);
                }

                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return index.SearchPhrase(phrase, ignoreCase);
            }
        }

        /// <summary>
        /// Searches a full text index for records containing all keywords.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="keywords">The keywords.</param>
        /// <param name="ignoreCase">If set to <c>true</c> case is ignored.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, string>> SearchAllKeywords<T>(string indexName, string keywords, bool ignoreCase) where T : class, new()
        {
            lock (_locker)
            {
                var index = GetIndex<T>(indexName) as FullTextIndex<T>;

                if (index == null)
                {
                    throw new NinjaDbProException("FullTextIndex not found " + indexName);
                }

                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return index.SearchAllKeywords(keywords, ignoreCase);
            }
        }

        /// <summary>
        /// Searches a full text index for records containing any of the keywords.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="keywords">The keywords.</param>
        /// <param name="ignoreCase">If set to <c>true</c> case is ignored.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, string>> SearchAnyKeywords<T>(string indexName, string keywords, bool ignoreCase) where T : class, new()
        {
            lock (_locker)
            {
                var index = GetIndex<T>(indexName) as FullTextIndex<T>;

                if (index == null)
                {
                    throw new NinjaDbProException("FullTextIndex not found " + indexName);
                }

                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return index.SearchAnyKeywords(keywords, ignoreCase);
            }
        }

        /// <summary>
        /// Adds a full text index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="propertyName">Name of the property.</param>
        public void AddFullTextIndex<T>(string indexName, string propertyName) where T : class, new()
        {
            // Full-text indexes are always non-unique, because many records can share a word.
            var index = new FullTextIndex<T>
                            {
                                IndexName = indexName,
                                PropertyName = propertyName,
                                Style = IndexStyle.NonUnique
                            };

            AddIndex<T, string>(index);
        }

        /// <summary>
        /// Adds a single index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <typeparam name="TIndex">The type of the index.</typeparam>
        /// <param name="singleIndex">The single index.</param>
        public void AddIndex<T, TIndex>(BaseSingleIndex<T, TIndex> singleIndex) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                // Adding an index rewrites index data in the data file; refusing inside a
                // transaction keeps that out of the rollback snapshot.
                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot add an index with an open transaction.");
                }

                var type = typeof(T);
                RegisterTable(type);
                _indexLogic.AddSingleIndex<T, TIndex>(singleIndex);

                try
                {
                    // ReIndex fills the new index from every existing record. If that fails, for
                    // example on a uniqueness clash, the index is removed again so that no
                    // half-built index stays registered.
                    _indexLogic.ReIndex<T>(singleIndex.IndexName);
                }
                catch (Exception)
                {
                    _indexLogic.RemoveIndex(type, singleIndex.IndexName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a composite index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="compositeIndex">The composite index.</param>
        public void AddCompositeIndex<T>(BaseCompositeIndex<T> compositeIndex) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot add an index with an open transaction.");
                }

                var type = typeof(T);
                RegisterTable(type);
                _indexLogic.AddCompositeIndex<T>(compositeIndex);

                try
                {
                    _indexLogic.ReIndex<T>(compositeIndex.IndexName);
                }
                catch (Exception)
                {
                    _indexLogic.RemoveIndex(type, compositeIndex.IndexName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a single index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <typeparam name="TIndex">The type of the index.</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="indexStyle">The index style.</param>
        public void AddIndex<T, TIndex>(string indexName, string propertyName, IndexStyle indexStyle) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot add an index with an open transaction.");
                }

                var type = typeof(T);
                RegisterTable(type);
                _indexLogic.AddSingleIndex<T, TIndex>(indexName, propertyName, indexStyle);

                try
                {
                    _indexLogic.ReIndex<T>(indexName);
                }
                catch (Exception)
                {
                    _indexLogic.RemoveIndex(type, indexName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a composite index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="properties">The properties.</param>
        /// <param name="indexStyle">The index style.</param>
        public void AddCompositeIndex<T>(string indexName, List<string> properties, IndexStyle indexStyle) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot add an index with an open transaction.");
                }

                var type = typeof(T);
                RegisterTable(type);
                _indexLogic.AddCompositeIndex<T>(indexName, properties, indexStyle);

                try
                {
                    _indexLogic.ReIndex<T>(indexName);
                }
                catch (Exception)
                {
                    _indexLogic.RemoveIndex(type, indexName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Rebuilds all indexes for the type.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        public void ReIndex<T>() where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot add an reindex with an open transaction.");
                }

                // Rebuilds every index for the type from the stored records.
                _indexLogic.ReIndexAll<T>();
            }
        }

        /// <summary>
        /// Removes an index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        public void RemoveIndex<T>(string indexName)
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot remove an index with an open transaction.");
                }

                var type = typeof(T);
                RegisterTable(type);
                // Registration here means removing an index from an unknown type first gives that
                // type a table id.
                _indexLogic.RemoveIndex(type, indexName);
            }
        }

        /// <summary>
        /// Opens the database.  The database files are created if they do not exist.
        /// </summary>
        public void OpenDatabase()
        {
            lock (_locker)
            {
                // A new database skips the unclean-shutdown scan and the upgrade, since both files
                // were just written at the current version.
                var isNewDatabase = false;

                if (_disposed)
                {
                    throw new ObjectDisposedException("Object is disposed");
                }

                CheckLicense();

                if (IsDatabaseOpen)
                {
                    throw new NinjaDbProException("Database is already open");
                }

                // All per-open state is reset because RollbackTransaction closes and re-opens the
                // same instance.
                _tablesId.Clear();
                _maxIds.Clear();
                _newOffsets.Clear();
                _unusedSpaces.Clear();
                _indexCache = null;

                if (!Storage.DirectoryExists(DatabaseDirectory))
                {
                    Storage.CreateDirectory(DatabaseDirectory);
                }

                // Streams left by an open that failed are closed first.
                CloseStreams();

                // OpenOrCreate creates either missing file, so one file lost on its own leaves an
                // empty file next to a full one rather than failing.
                _dataFileStream = Storage.StreamFactory(DataFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                _indexFileStream = Storage.StreamFactory(IndexFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);

                // The header is written only when both files are empty; one empty file beside a
                // non-empty one is read as an existing database and will fail reading its header.
                if (_dataFileStream.Length == 0 && _indexFileStream.Length == 0)
                {
                    isNewDatabase = true;
                    DatabaseFileVersion = DatabaseAssemblyVersion;
                    WriteVersion(_dataFileStream, DatabaseFileVersion);
                    WriteVersion(_indexFileStream, DatabaseFileVersion);
                    // A new instance has _databaseState at the enum default value, which is
                    // written here as-is.
                    WriteDatabaseState(_databaseState);
                    _openState = OpenState.Open;
                    WriteOpenState(_openState);
                    WriteTablesDefinition();
                    WriteTablesReferences();
                    WriteUnusedSpaces();
                }
                else
                {
                    // Reads follow the on-disk order: version (8), database state (1), open state
                    // (1), tables definition, tables references, unused spaces.
                    _databaseState = ReadDatabaseState();
                    _openState = ReadOpenState();
                    ReadTablesDefinition();
                    ReadTablesReferences();

                    // In the Transaction state the unused spaces are left unread and the section
                    // length is not set; the rollback below rebuilds both from the snapshot.
                    if (_databaseState != DatabaseState.Transaction)
                    {
                        ReadUnusedSpaces();
                    }
                }

                IsDatabaseOpen = true;
                _indexLogic.ClearIndexCache();

                if (_databaseState == DatabaseState.Closed)
                {
                    _databaseState = DatabaseState.Open;
                    WriteDatabaseState(_databaseState);
                }
                else if (_databaseState == DatabaseState.Transaction)
                {
                    // A Transaction state on open means the process stopped inside a transaction;
                    // the flag is forced so RollbackTransaction accepts the call and restores the
                    // .ntl snapshot.
                    IsTransactionOpen = true;
                    RollbackTransaction();
                }
                else if (!isNewDatabase && !_inRollback && _openState == OpenState.Open)
                {
                    //Database was not closed normally
                    CheckDatabaseCorruption();
                    // Free spaces read from the file may describe records that never finished
                    // writing, so they are discarded and rebuilt by the forced index rewrite.
                    _unusedSpaces.Clear();
                    ForceUpdateIndexFile(true);
                }

                // Open is written right after opening, so if the process dies before CloseDatabase
                // the next open sees Open and runs the corruption scan.
                _openState = OpenState.Open;
                WriteOpenState(_openState);

                if (!isNewDatabase)
                {
                    // Upgrade runs after the index is consistent because it may truncate a table,
                    // which rewrites the index.
                    Upgrade(DatabaseAssemblyVersion);
                }
            }
        }

        /// <summary>
        /// Upgrades the database files to the new version.
        /// </summary>
        /// <param name="newVersion">The new version.</param>
        private void Upgrade(decimal newVersion)
        {
            // Both versions are read back from offset 0; the streams are left positioned just
            // after the version fields.
            var dataFileVersion = ReadVersion(_dataFileStream);
            var indexFileVersion = ReadVersion(_indexFileStream);

            // Files older than 2.21 have their TableIndex records dropped; by the type name these
            // are stored index data, which is then rebuilt from the records.
            if (dataFileVersion < 2.21m)
            {
                Truncate<TableIndex>();
            }

            // Versions are only rewritten when they differ, so opening a current database does not
            // write to the data file.
            if (dataFileVersion != newVersion)
            {
                WriteVersion(_dataFileStream, DatabaseAssemblyVersion);
            }

            if (indexFileVersion != newVersion)
            {
                WriteVersion(_indexFileStream, DatabaseAssemblyVersion);
            }

            DatabaseFileVersion = newVersion;
        }

        /// <summary>
        /// Closes the database.
        /// </summary>
        public void CloseDatabase()
        {
            lock (_locker)
            {
                if (!IsDatabaseOpen)
                {
                    throw new NinjaDbProException("Database is already closed.");
                }

                if (IsTransactionOpen)
                {
                    // Closing with an open transaction discards it; changes are never committed
                    // implicitly.
                    RollbackTransaction();
                }

                // Both states are set to Closed before the rewrite, so the index is written with
                // the marks of a clean shutdown.
                _databaseState = DatabaseState.Closed;
                _openState = OpenState.Closed;
                ForceUpdateIndexFile(false);
                // The streams are closed before IsDatabaseOpen is cleared; any operation between
                // the two would hit null streams.
                CloseStreams();

                _indexCache = null;
                _simpleCache.ClearCache();
                _indexLogic.ClearIndexCache();
                IsDatabaseOpen = false;
            }
        }

        /// <summary>
        /// Creates an object query for the type.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <returns></returns>
        public ObjectQuery<T> CreateObjectQuery<T>() where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                var type = typeof(T);

                // An unknown type gives an empty query instead of registering a table, so querying
                // never changes the files.
                if (!_tablesId.ContainsKey(type))
                {
                    return new ObjectQuery<T>(new List<long>(), this);
                }

                var tableId = _tablesId[type];
                return new ObjectQuery<T>(KeysCache.GetPrimaryKeysValues(tableId), this);
            }
        }

        /// <summary>
        /// Creates a query over a single index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <typeparam name="TIndex">The type of the index.</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, TIndex>> CreateIndexQuery<T, TIndex>(string indexName) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();
                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return _indexLogic.CreateIndexQuery<T, TIndex>(indexName);
            }
        }

        /// <summary>
        /// Creates a query over a composite index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <returns></returns>
        public List<CompositeIndexRecord<T>> CreateCompositeIndexQuery<T>(string indexName) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();
                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return _indexLogic.CreateCompositeIndexQuery<T>(indexName);
            }
        }

        /// <summary>
        /// Creates a query over a single index for records matching the value.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <typeparam name="TIndex">The type of the index.</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="valueToFind">The value to find.</param>
        /// <returns></returns>
        public List<SingleIndexRecord<T, TIndex>> CreateIndexQuery<T, TIndex>(string indexName, TIndex valueToFind) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();
                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return _indexLogic.CreateMatchingIndexQuery<T, TIndex>(indexName, valueToFind);
            }
        }

        /// <summary>
        /// Creates a query over a composite index for records matching the values.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="valuesToFind">The values to find.</param>
        /// <returns></returns>
        public List<CompositeIndexRecord<T>> CreateCompositeIndexQuery<T>(string indexName, List<object> valuesToFind) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();
                _indexLogic.ClearLazyLoadedValues<T>(indexName);
                return _indexLogic.CreateMatchingCompositeIndexQuery<T>(indexName, valuesToFind);
            }
        }

        /// <summary>
        /// Clears the lazy loaded values of all indexes.
        /// </summary>
        public void ClearLazyLoadedValues()
        {
            _indexLogic.ClearLazyLoadedValues();
        }

        /// <summary>
        /// Loads all objects sorted by an index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="ascending">Sort ascending flag</param>
        /// <returns></returns>
        public List<T> LoadAllByIndex<T>(string indexName, bool ascending) where T : class, new()
        {
            // Page 1 with int.MaxValue as size returns every key; the skip is (1 - 1) * size = 0,
            // so no overflow.
            return LoadPageByIndex<T>(indexName, 1, int.MaxValue, ascending);
        }

        /// <summary>
        /// Loads a page of objects sorted by an index.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="pageNumber">1 based page number</param>
        /// <param name="pageSize">How many records in a page</param>
        /// <param name="ascending">Sort ascending flag</param>
        /// <returns></returns>
        public List<T> LoadPageByIndex<T>(string indexName, int pageNumber, int pageSize, bool ascending) where T : class, new()
        {
            // Validation runs before taking the lock, so bad arguments fail without waiting on
            // other threads.
            ValidatePageParameters(pageNumber, pageSize);

            lock (_locker)
            {
                CheckIsOpened();

                IEnumerable<long> primaryKeys;

                if (ascending)
                {
                    primaryKeys = _indexLogic.GetKeysSortedByIndex<T>(indexName);
                }
                else
                {
                    primaryKeys = _indexLogic.GetKeysSortedByIndexDescending<T>(indexName);
                }

                // The page is 1-based: page 3 with size 10 skips 20 keys and takes keys 21 to 30.
                // With large values the int product overflows, for example page 3 with size
                // int.MaxValue.
                primaryKeys = primaryKeys.Skip((pageNumber - 1) * pageSize).Take(pageSize);

                // Each record is loaded with its full parent and child tree through Load<T>.
                return primaryKeys.Select(primaryKey => Load<T>(primaryKey)).ToList();
            }
        }

        /// <summary>
        /// Deletes the data, index and schema files of the database.  The database must be closed.
        /// </summary>
        public void DeleteEntireDatabase()
        {
            lock (_locker)
            {
                if (IsDatabaseOpen)
                {
                    throw new NinjaDbProException("You should close the database before deleting it.");
                }

                // Only the data, index and schema files are removed; backups, the .ntl snapshot,
                // the .tmp file and the directory are left.
                if (Storage.DirectoryExists(DatabaseDirectory))
                {
                    if (Storage.FileExists(DataFilePath))
                    {
                        Storage.DeleteFile(DataFilePath);
                    }

                    if (Storage.FileExists(IndexFilePath))
                    {
                        Storage.DeleteFile(IndexFilePath);
                    }

                    if (Storage.FileExists(_exportSchemaLogic.FilePath))
                    {
                        Storage.DeleteFile(_exportSchemaLogic.FilePath);
                    }

                    // The cache is cleared only when the directory exists.
                    _indexCache = null;
                }
            }
        }

        /// <summary>
        /// Packs the data file, removing unused space.
        /// </summary>
        /// <returns>The number of bytes the data file was reduced by</returns>
        public long Pack()
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (IsTransactionOpen)
                {
                    throw new NinjaDbProException("Cannot pack with an open transaction.");
                }

                // Packing rewrites every record and so changes their offsets; inside a transaction
                // that would break the snapshot's offsets.
                return UpdateDataFile();
            }
        }

        #endregion

        #region "Public properties"

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        internal string Version { get; set; }

        /// <summary>
        /// If this property is disposed the database cannot be used
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Public encryption algorithm in use
        /// </summary>
        private TortaliaSoftware.Serialization.IEncryption _encryptor;

        /// <summary>
        /// The compression algorithm
        /// </summary>
        private readonly TortaliaSoftware.Serialization.Compression _compressor;

        /// <summary>
        /// Max id used by table
        /// </summary>
        private readonly Dictionary<Type, long> _maxIds = new Dictionary<Type, long>();

        /// <summary>
        /// Primary keys to delete by table id
        /// </summary>
        private readonly Dictionary<int, List<long>> _primaryKeysToDelete = new Dictionary<int, List<long>>();
        
        /// <summary>
        /// The table primary keys to delete
        /// </summary>
        private readonly List<int> _tablesToDelete = new List<int>();

        /// <summary>
        /// Foreign keys to delete
        /// </summary>
        private readonly List<ForeignKey> _foreignKeysToDelete = new List<ForeignKey>();

        /// <summary>
        /// Table ids by type
        /// </summary>
        private readonly Dictionary<Type, int> _tablesId;

        /// <summary>
        /// Key = Parent table Id Value = Child table Ids
        /// </summary>
        private readonly Dictionary<int, List<int>> _tablesReferences;

        /// <summary>
        /// Counts how many primary keys (records) were deleted
        /// </summary>
        private int _deletedPrimaryKeysNumber;

        /// <summary>
        /// The database state
        /// </summary>
        private DatabaseState _databaseState;

        /// <summary>
        /// The open state
        /// </summary>
        private OpenState _openState;

        /// <summary>
        /// List of unused disk spaces
        /// </summary>
        private readonly List<UnusedSpace> _unusedSpaces = new List<UnusedSpace>();
        /// <summary>
        /// The default padding is 1048576 bytes (1 MiB) of zeros reserved after each TableIndex
        /// record, so a growing stored index can be rewritten in place.
        /// </summary>
        private int _indexPadding = 1048576;
        /// <summary>
        /// Set when a new parent table gets its first child table. UpdateIndexIfDirty then rewrites
        /// the index so the tables-references section is saved.
        /// </summary>
        private bool _relationshipAdded;
        private readonly IndexLogic _indexLogic;
        private readonly ExportSchemaLogic _exportSchemaLogic;

        /// <summary>
        /// Stores all created triggers
        /// </summary>
        private readonly List<ITrigger> _triggers = new List<ITrigger>();

        /// <summary>
        /// Gets the list of triggers.
        /// </summary>
        public List<ITrigger> Triggers
        {
            get
            {
                return _triggers;
            }
        }

        /// <summary>
        /// New offsets for data records because of shifting.
        /// </summary>
        private readonly Dictionary<int, Dictionary<long, long>> _newOffsets = new Dictionary<int, Dictionary<long, long>>();

        /// <summary>
        /// To keep track of records while in transaction.
        /// </summary>
        private readonly Dictionary<int, Dictionary<long, long>> _transactionCache = new Dictionary<int, Dictionary<long, long>>();

        /// <summary>
        /// Superfast cache used to remove serialization / deserialization bottleneck
        /// </summary>
        private readonly SimpleCache _simpleCache = new SimpleCache();

        /// <summary>
        /// Gets or sets a value indicating whether the data is forced to insert.
        /// Used by Import and by Insert method if record exists.
        /// When it is mode insert is enforced and new primary key is assigned.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [force insert]; otherwise, <c>false</c>.
        /// </value>
        internal bool ForceInsert { get; set; }

        /// <summary>
        /// Gets or sets the maximum size of the data cache. The default is 0.
        /// The datacache allows you to store a number of bytes in memory in lieu accessing a hard disk
        /// If many reads to the same objects occur, this option may improve performance because
        /// memory is normally much faster than hard disk.  
        /// </summary>
        /// <value>
        /// The maximum size of the cache in bytes
        /// </value>
        /// <remarks></remarks>
        public long MaxCacheSize
        {
            get
            {
                return _simpleCache.MaxCacheSize;
            }
            set
            {
                _simpleCache.MaxCacheSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the cache time to hold an object before it is expired. The default is 1 minute.
        /// The cache is cleared on any database modification to ensure data integrity.
        /// When the expiration time is reached the cache is cleared.
        /// This is another way to keep the database cache under control if reads/writes are interleaved.
        /// </summary>
        /// <value>
        /// The expiration time of the cache
        /// </value>
        /// <remarks></remarks>
        public TimeSpan CacheExpirationTime
        {
            get
            {
                return _simpleCache.CacheExpirationTime;
            }
            set
            {
                _simpleCache.CacheExpirationTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the optional password to encrypt the schema xml file.
        /// </summary>
        /// <value>
        /// The schema encryption password.
        /// </value>
        public string SchemaEncryptionPassword { get; set; }

        /// <summary>
        /// Gets or sets the encryption algorithm in use.  You can implement IEncryption on your own or
        /// use one already provided in the TortaliaSoftware.Serialization namespace.
        /// </summary>
        /// <value>
        /// The encryptor.
        /// </value>
        public TortaliaSoftware.Serialization.IEncryption Encryptor
        {
            get
            {
                return _encryptor;
            }
            set
            {
                _encryptor = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the encryption block.
        /// </summary>
        /// <value>
        /// The size of the encryption block.
        /// </value>
        public int EncryptionBlockSize { get; set; }

        /// <summary>
        /// Gets or sets the size of the encryption key.
        /// </summary>
        /// <value>
        /// The size of the encryption key.
        /// </value>
        public int EncryptionKeySize { get; set; }

        /// <summary>
        /// Gets or sets the format the data is stored in (plain, encrypted, compressed).
        /// </summary>
        public EncodingFormat DataFormat { get; set; }

        /// <summary>
        /// Gets or sets the encryption password.
        /// </summary>
        public string EncryptionPassword { get; set; }

        /// <summary>
        /// Gets or sets the encryption salt.
        /// </summary>
        public string EncryptionSalt { get; set; }

        /// <summary>
        /// Gets a value indicating whether the database is open.
        /// </summary>
        public bool IsDatabaseOpen { get; private set; }

        /// <summary>
        /// Gets a value indicating whether a transaction is open.
        /// </summary>
        public bool IsTransactionOpen { get; private set; }

        /// <summary>
        /// Gets or sets the index padding to maintain the index name and property to know the DataTable being indexed
        /// This will be used only during inserting or editing the index property
        /// So when you do a query based on the index name then the padding will not be used
        /// </summary>
        /// <value>
        /// The index padding in bytes
        /// </value>
        public int IndexPadding
        {
            get { return _indexPadding; }
            set
            {
                if (value < 0)
                {
                    // The message goes in as the parameter name and the null inner exception
                    // selects the (string, Exception) overload.
                    throw new ArgumentOutOfRangeException("IndexPadding cannot be negative.", (Exception)null);
                }
                _indexPadding = value;
            }
        }

        /// <summary>
        /// Storage used to access operating system functions
        /// </summary>
        /// <value>
        /// The storage.
        /// </value>
        public IStorage Storage
        {
            get
            {
                // Without a custom storage, isolated storage is created on first use.
                if (_storage == null)
                {
                    _storage = new IsolatedStorageDatabase();
                }

                return _storage;
            }
            set
            {
                // Streams are made through the storage that opened them; swapping it while open
                // would mix two storages.
                if (IsDatabaseOpen)
                {
                    throw new NinjaDbProException("Cannot set the storage while the database is open.");
                }

                _storage = value;
            }
        }

        /// <summary>
        /// Username for licensing
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// License key for licensing
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Gets the size of the data database file in bytes.
        /// This is the size of just the .ndb file
        /// </summary>
        /// <value>
        /// The size of the data file.
        /// </value>
        public long DataFileSize
        {
            get
            {
                long size;

                lock (_locker)
                {
                    CheckIsOpened();
                    size = _dataFileStream.Length;
                }

                return size;
            }
        }

        /// <summary>
        /// Gets the size of the schema file in bytes.
        /// This is typically less than 5kb.
        /// </summary>
        /// <value>
        /// The schema file size.
        /// </value>
        public long SchemaFileSize
        {
            get
            {
                long size;

                lock (_locker)
                {
                    size = _exportSchemaLogic.GetSchemaSize();
                }


                return size;
            }
        }

        /// <summary>
        /// Gets the total file size that contains all of the files used by this database.  
        /// This is the IndexFileSize + DataFileSize + SchemaFileSize.
        /// </summary>
        /// <value>
        /// The size of the file.
        /// </value>
        public long TotalFileSize 
        {
            get
            {
                // Each of the two size getters throws when the database is closed, so this total
                // does too.
                return DataFileSize + IndexFileSize + SchemaFileSize;
            }
        }

        /// <summary>
        /// Gets the size of the index database file in bytes
        /// This is the size of just the .ndx file which can get large due to multiple indexes on a given table
        /// </summary>
        /// <value>
        /// The size of the index file.
        /// </value>
        public long IndexFileSize
        {
            get
            {
                long size;

                lock (_locker)
                {
                    CheckIsOpened();
                    size = _indexFileStream.Length;
                }

                return size;
            }
        }

        /// <summary>
        /// Gets the database directory currently in use.
        /// The database directory is set in the constructor and cannot be changed unless
        /// you reference another instance.
        /// </summary>
        /// <value>
        /// The database directory.
        /// </value>
        public string DatabaseDirectory
        {
            get
            {
                return _databaseDirectory;
            }
        }

        /// <summary>
        /// Gets the name of the database in use.  This is set in the constructor and cannot be changed unless
        /// you reference another instance.
        /// </summary>
        /// <value>
        /// The name of the database.
        /// </value>
        public string DatabaseName
        {
            get
            {
                return _databaseName;
            }
        }

        /// <summary>
        /// Gets the current assembly version of the database.
        /// This is very useful when doing upgrades and changes to determine what version you should be using
        /// </summary>
        /// <value>
        /// The database assembly version.
        /// </value>
        /// <remarks>This is decimal instead of an int because we want to support changes like Version = 1.1</remarks>
        public decimal DatabaseAssemblyVersion { get; private set; }

        /// <summary>
        /// Gets the file version for the database.
        /// This is very useful when doing upgrades and changes to determine what version you should be using.
        /// This is the version of the database file (ndb, ndx) that are installed on the users machine.
        /// Normally you should check the DatabaseAssemblyVersion instead of this but this might be useful in some scenarios.
        /// </summary>
        /// <value>
        /// The version of the database file.
        /// </value>
        /// <remarks>This is decimal instead of an int because we want to support changes like Version = 1.1</remarks>
        public decimal DatabaseFileVersion { get; private set; }

        /// <summary>
        /// Path for data file
        /// </summary>
        private string DataFilePath { get { return Path.Combine(DatabaseDirectory, DatabaseName + ".ndb"); } }

        /// <summary>
        /// Path for index file
        /// </summary>
        private string IndexFilePath { get { return Path.Combine(DatabaseDirectory, DatabaseName + ".ndx"); } }

        /// <summary>
        /// Path for the indexes copy file - made for transaction rollback
        /// </summary>
        private string IndexFileCopyPath { get { return Path.Combine(DatabaseDirectory, DatabaseName + ".ntl"); } }

        /// <summary>
        /// The temporary path file
        /// </summary>
        private string TempFilePath { get { return Path.Combine(DatabaseDirectory, DatabaseName + ".tmp"); } }

        /// <summary>
        /// Data file stream, technically it can be on XAP, Isolated Storage or File System
        /// </summary>
        private IStorageStream _dataFileStream;

        /// <summary>
        /// Index file stream, technically it can be on XAP, Isolated Storage or File System
        /// </summary>
        private IStorageStream _indexFileStream;

        /// <summary>
        /// Serializer to convert Object to Bytes and visa-versa
        /// </summary>
        private readonly TortaliaSoftware.Serialization.Serializer _serializer;

        /// <summary>
        /// Validates constraints on a business object
        /// </summary>
        private readonly ConstraintLogic _constraintLogic;

        /// <summary>
        /// Cache of record lengths calculated
        /// </summary>
        private readonly Dictionary<long, int> _dataRecordLengthsCache = new Dictionary<long, int>();

        /// <summary>
        /// Gets starting offset for the primary and foreign keys, after the header,
        /// tables definition (with its 4 byte length), tables references and unused spaces sections
        /// </summary>
        private int StartOfIndices
        {
            get
            {
                // Index file layout: version (8), database state (1), open state (1), the 4-byte
                // tables-definition length, then the three sections. With no tables, references
                // are 4 and unused spaces 4, so indices start at 8 + 1 + 1 + 4 + 0 + 4 + 4 = 22.
                return VERSION_LENGTH + DATABASE_STATE_LENGTH + INDEX_STATE_LENGTH + 4 + _tablesDefinitionLength + 
                    _tablesReferencesLength + _unusedSpacesLength;
            }
        }

        /// <summary>
        /// Gets the index cache.
        /// </summary>
        /// <value>
        /// The index cache.
        /// </value>
        private IndexCache KeysCache
        {
            get
            {
                // The cache is built on first use by reading every key record, and stays until
                // something sets _indexCache to null.
                return _indexCache ?? ( _indexCache = ReadIndexCache());
            }
        }

        /// <summary>
        /// Executes the triggers.
        /// </summary>
        /// <param name="type">The record type.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="triggerAction">The trigger action to execute.</param>
        private void ExecuteTriggers(Type type, object instance, TriggerAction triggerAction)
        {
            // A trigger with no TriggerType fires for every type, and one for a base type or
            // interface fires for its derived types.
            var executeTriggers = _triggers.Where(o => o.TriggerAction == triggerAction &&
                                                       (o.TriggerType == null ||
                                                        o.TriggerType == type ||
                                                        o.TriggerType.IsAssignableFrom(type)));

            foreach (var trigger in executeTriggers)
            {
                trigger.ExecuteTrigger(type, instance);
            }
        }
        #endregion

        #region "Private Methods"

        /// <summary>
        /// Checks the license.
        /// </summary>
        /// <exception cref="System.Exception">Exception that contains the licensing additional information</exception>
        private void CheckLicense()
        {
            // The license is checked once per instance; a failed check leaves the flag false, so
            // every later open checks again.
            if (_licenseChecked)
                return;

            TortaliaSoftware.Licensing.SilverlightLicensing licensing = new TortaliaSoftware.Licensing.SilverlightLicensing();

            if (!licensing.CheckLicense("SVNINJAPRO", "Ninja DB Pro", 2, UserName, LicenseKey))
            {
                throw new Exception(licensing.AdditionalInfo);
            }

            _licenseChecked = true;
        }

        /// <summary>
        /// Gets the directory used for backup
        /// </summary>
        /// <param name="backupNumber">The backup number.</param>
        /// <returns></returns>
        private string GetBackupDir(int backupNumber)
        {
            // Backup 3 of database "Orders" goes to "Orders-Backup-3".
            return string.Format("{0}-Backup-{1}", DatabaseName, backupNumber);
        }

        /// <summary>
        /// Checks if the database is open.
        /// </summary>
        /// <exception cref="NinjaDbProException"></exception>
        private void CheckIsOpened()
        {
            if (!IsDatabaseOpen)
            {
                throw new NinjaDbProException("You should open database before performing this operation.");
            }
        }

        /// <summary>
        /// Verifies the data constraints.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="NinjaDbProException"></exception>
        private void ValidateConstraints(Type type, object value)
        {
            string validationError = _constraintLogic.ValidateConstraints(type, value);

            if (!String.IsNullOrEmpty(validationError))
            {
                throw new NinjaDbProException(validationError);
            }
        }

        /// <summary>
        /// Writes padding.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="length">The length.</param>
        private static void WritePadding(IStorageStream fileStream, int length)
        {
            // The padding is zero bytes.
            var padding = new byte[length];
            fileStream.Write(padding, 0, length);
        }

        /// <summary>
        /// Writes the value as 4 bytes
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="value">The value.</param>
        private static void Write(IStorageStream fileStream, int value)
        {
            // BitConverter uses the machine byte order, so the files are only portable between
            // machines of the same endianness.
            var bytes = BitConverter.GetBytes(value);
            fileStream.Write(bytes, 0, 4);
        }

        /// <summary>
        /// Read a value as 4 bytes
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <returns></returns>
        /// <exception cref="System.IO.EndOfStreamException"></exception>
        private static int ReadInt(IStorageStream fileStream)
        {
            var length = 4;

            // Reading past the end throws EndOfStreamException, which the index readers catch to
            // spot a key record cut short by a crash.
            if (fileStream.Position + length > fileStream.Length)
                throw new EndOfStreamException();

            var bytes = new byte[length];
            fileStream.Read(bytes, 0, bytes.Length);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Writes the value as 8 bytes.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="value">The value.</param>
        private static void Write(IStorageStream fileStream, long value)
        {
            var bytes = BitConverter.GetBytes(value);
            fileStream.Write(bytes, 0, 8);
        }

        /// <summary>
        /// Reads a value as 8 bytes
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <returns></returns>
        /// <exception cref="System.IO.EndOfStreamException"></exception>
        private static long ReadLong(IStorageStream fileStream)
        {
            var length = 8;

            if (fileStream.Position + length > fileStream.Length)
                throw new EndOfStreamException();

            var bytes = new byte[length];
            fileStream.Read(bytes, 0, bytes.Length);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Writes a byte array that first includes the 4 byte length followed by the actual custom data
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="data">The data.</param>
        private void WriteCustomData(IStorageStream fileStream, byte[] data)
        {
            Write(fileStream, data.Length);
            fileStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads a byte array that first starts with a 4 byte length
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <returns></returns>
        private static byte[] ReadCustomData(IStorageStream fileStream)
        {
            // No check is made that the stored length fits in the remaining file.
            int dataLength = ReadInt(fileStream);
            byte[] data = new byte[dataLength];
            fileStream.Read(data, 0, dataLength);
            return data;
        }

        /// <summary>
        /// Reads the length of a byte array that first starts with a 4 byte length.
        /// The read position is left at the actual data
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <returns></returns>
        private static int ReadCustomDataLength(IStorageStream fileStream)
        {
            // The 4-byte length prefix is counted: a stored length of 100 gives 104.
            return 4 + ReadInt(fileStream);
        }

        /// <summary>
        /// Calculates the length of the custom data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        private static int CalculateCustomDataLength(byte[] data)
        {
            return 4 + data.Length;
        }
        
        /// <summary>
        /// Writes the version into the 8 bytes of version data.
        /// First 4 bytes are the major version, Next 4 bytes are the minor version.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="version">The version.</param>
        private static void WriteVersion(IStorageStream fileStream, decimal version)
        {
            fileStream.Seek(0, SeekOrigin.Begin);
            // The version is stored as two ints: 2.21 is written as major 2 and minor 21. Only two
            // decimal places survive; 2.215 becomes minor 21.
            var majorVersion = (int)version;
            var minorVersion = (int)(version * 100) - (majorVersion * 100);
            Write(fileStream, majorVersion);
            Write(fileStream, minorVersion);
        }

        /// <summary>
        /// Writes the database state.
        /// </summary>
        /// <param name="state">The state.</param>
        private void WriteDatabaseState(DatabaseState state)
        {
            // Offset 8 is just after the version; this byte is the transaction marker read on
            // open.
            _indexFileStream.Seek(VERSION_LENGTH, SeekOrigin.Begin);
            _indexFileStream.WriteByte((byte)state);
        }

        /// <summary>
        /// Writes the open state.
        /// </summary>
        /// <param name="state">The state.</param>
        private void WriteOpenState(OpenState state)
        {
            _indexFileStream.Seek(VERSION_LENGTH + DATABASE_STATE_LENGTH, SeekOrigin.Begin);
            _indexFileStream.WriteByte((byte)state);
        }

        /// <summary>
        /// Reads the database state.
        /// </summary>
        /// <returns></returns>
        private DatabaseState ReadDatabaseState()
        {
            _indexFileStream.Seek(VERSION_LENGTH, SeekOrigin.Begin);
            return (DatabaseState)_indexFileStream.ReadByte();
        }

        /// <summary>
        /// Reads the open state.
        /// </summary>
        /// <returns></returns>
        private OpenState ReadOpenState()
        {
            _indexFileStream.Seek(VERSION_LENGTH + DATABASE_STATE_LENGTH, SeekOrigin.Begin);
            return (OpenState)_indexFileStream.ReadByte();
        }

        /// <summary>
        /// Reads the version.  
        /// First 4 bytes are the major version, Next 4 bytes are the minor version.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        private static decimal ReadVersion(IStorageStream fileStream)
        {
            fileStream.Seek(0, SeekOrigin.Begin);
            var majorVersion = ReadInt(fileStream);
            var minorVersion = ReadInt(fileStream);
            // The reverse of WriteVersion: major 2 and minor 21 give 2 + 21 / 100 = 2.21. Minor 5
            // reads as 2.05, not 2.5.
            return majorVersion + (decimal)minorVersion / 100;
        }

        /// <summary>
        /// Writes the tables definition section.
        /// Data Format:
        /// Length (4 bytes) - Table definitions section only
        /// [loop]
        ///     Length (4 bytes)
        ///     Table ID (4 bytes)
        ///     Type (variable)
        /// [end loop]
        /// </summary>
        private void WriteTablesDefinition()
        {
            // The length written is the sum of each entry's 4-byte prefix plus its body, so it
            // excludes its own 4 bytes; StartOfIndices adds those 4 separately.
            _tablesDefinitionLength = 0;

            List<byte[]> dataToSave = new List<byte[]>(_tablesId.Count);

            //Calculate the data and store
            foreach (var keyValuePair in _tablesId)
            {
                byte[] idBytes = BitConverter.GetBytes(keyValuePair.Value);
                // Types are stored by assembly-qualified name, so renaming a class or its assembly
                // makes the file fail to open.
                byte[] typeBytes = _serializer.Serialize<string>(keyValuePair.Key.AssemblyQualifiedName);

                byte[] data = CombineArrays(new[] { idBytes, typeBytes });

                dataToSave.Add(data);

                _tablesDefinitionLength += 4 + data.Length;
            }

            Write(_indexFileStream, _tablesDefinitionLength);

            foreach (var item in dataToSave)
            {
                WriteCustomData(_indexFileStream, item);
            }
        }

        /// <summary>
        /// Reads the tables definition.
        /// </summary>
        private void ReadTablesDefinition()
        {
            _tablesId.Clear();

            _tablesDefinitionLength = ReadInt(_indexFileStream);

            // A negative length means a damaged header; it is rejected before it is used to size
            // the loop.
            ValidateRange("ReadTablesDefinition", "_tablesDefinitionLength", _tablesDefinitionLength);

            var endOfSection = _indexFileStream.Position + _tablesDefinitionLength;

            while (_indexFileStream.Position < endOfSection)
            {
                byte[] item = ReadCustomData(_indexFileStream);

                // Each entry is a 4-byte table id followed by the serialized type name.
                byte[] typeBytes = new byte[item.Length - 4];
                Array.Copy(item, 4, typeBytes, 0, typeBytes.Length);

                string assemblyName = _serializer.Deserialize<string>(typeBytes);
                // A type stored in the file but missing from the app fails the whole open with the
                // message given.
                Type type = TortaliaSoftware.Serialization.Serializer.GetCustomType(assemblyName, 
                    "Cannot open database, missing type. Do an ExportSchema or include the following business class in your project: {0}");

                _tablesId.Add(type, BitConverter.ToInt32(item, 0));
            }
        }

        /// <summary>
        /// Validates that an integer value is not less than zero.
        /// </summary>
        /// <param name="procedure">The procedure.</param>
        /// <param name="variable">The variable.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        private void ValidateRange(string procedure, string variable, int value)
        {
            if (value < 0)
            {
                string message = string.Format("Value of {0} is less than zero ({1}) in {2}", variable, value, procedure);
                throw new ArgumentOutOfRangeException(message);
            }
        }

        /// <summary>
        /// Writes the tables references section.
        /// Data Format:
        /// Number of parent tables (4 bytes)
        /// - [loop] [Key = Parent Table ID] 
        ///     Key = Parent Table ID (4 bytes)
        ///     Number of items (4 bytes)
        ///     [loop] [Child Table ID]
        ///         Child Table ID (4 bytes)
        ///     [end loop][Child Table ID]
        /// - [end loop] [Key = Parent Table ID]
        /// </summary>
        private void WriteTablesReferences()
        {
            //First 4 bytes is number of dictionary keys (4 bytes)
            Write(_indexFileStream, _tablesReferences.Count);
            // The references section is 4 bytes of count plus, per parent, 4 for the id, 4 for the
            // child count and 4 per child: one parent with two children gives 4 + 4 + 4 + 8 = 20.
            _tablesReferencesLength = 4;

            //[Key = parent tableId ] [array of child tableids]+
            foreach (KeyValuePair<int, List<int>> keyValuePair in _tablesReferences)
            {
                //Key = parent tableId
                Write(_indexFileStream, keyValuePair.Key);
                _tablesReferencesLength += 4;

                //Number of values
                Write(_indexFileStream, keyValuePair.Value.Count);
                _tablesReferencesLength += 4;

                //[array of child tableids]+
                foreach (int value in keyValuePair.Value)
                {
                    //value = child tableId
                    Write(_indexFileStream, value);
                    _tablesReferencesLength += 4;
                }
            }
        }
        
        /// <summary>
        /// Reads the tables references.
        /// </summary>
        private void ReadTablesReferences()
        {
            _tablesReferences.Clear();

            //First 4 bytes is number of dictionary keys (4 bytes)
            var numberOfItems = ReadInt(_indexFileStream);
            _tablesReferencesLength = 4;

            for (var i = 0; i < numberOfItems; i++)
            {
                //[Key: Parent table ID]
                var parentTableId = ReadInt(_indexFileStream);
                _tablesReferencesLength += 4;

                var childTableIds = new List<int>();

                //[Value: Child table IDs]
                var numberOfChildTableIds = ReadInt(_indexFileStream);
                _tablesReferencesLength += 4;

                for (var j = 0; j < numberOfChildTableIds; j++)
                {
                    //Child table ID
                    childTableIds.Add(ReadInt(_indexFileStream));
                    _tablesReferencesLength += 4;
                }

                // Indexer assignment means a repeated parent id in the file keeps only its last
                // list.
                _tablesReferences[parentTableId] = childTableIds;
            }
        }

        /// <summary>
        /// Writes the unused spaces section.
        /// Data Format:
        /// Unused Spaces Count (4 bytes)
        /// [loop]
        ///    Type of space (1 byte)
        ///    Offset (8 bytes)
        ///    Length (8 bytes)
        /// [end loop]
        /// </summary>
        private void WriteUnusedSpaces()
        {
            Write(_indexFileStream, _unusedSpaces.Count);
            // Each entry takes 17 bytes (1 type, 8 offset, 8 length), so three spaces give 4 + 3 *
            // 17 = 55 bytes.
            _unusedSpacesLength = 4;

            foreach (UnusedSpace unusedSpace in _unusedSpaces)
            {
                _indexFileStream.WriteByte((byte)unusedSpace.UnusedSpaceType);
                _unusedSpacesLength++;

                Write(_indexFileStream, unusedSpace.Offset);
                _unusedSpacesLength += 8;

                Write(_indexFileStream, unusedSpace.Length);
                _unusedSpacesLength += 8;
            }
        }

        /// <summary>
        /// Reads the unused free spaces list from index file. Also calculates length of the list.
        /// </summary>
        private void ReadUnusedSpaces()
        {
            _unusedSpaces.Clear();

            var numberOfItems = ReadInt(_indexFileStream);
            // The length is counted from what is read, so StartOfIndices matches the file even if
            // the in-memory list changes later.
            _unusedSpacesLength = 4;

            for (var i = 0; i < numberOfItems; i++)
            {
                var unusedSpace = new UnusedSpace
                {
                    UnusedSpaceType = (SpaceType)_indexFileStream.ReadByte()
                };
                _unusedSpacesLength++;

                unusedSpace.Offset = ReadLong(_indexFileStream);
                _unusedSpacesLength += 8;

                unusedSpace.Length = ReadLong(_indexFileStream);
                _unusedSpacesLength += 8;

                _unusedSpaces.Add(unusedSpace);
            }
        }

        /// <summary>
        /// Adds record to transaction cache.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <param name="primaryKey">The primary key.</param>
        /// <param name="offset">The offset.</param>
        private void AddToTransactionCache(int tableId, long primaryKey, long offset)
        {
            if (!_transactionCache.ContainsKey(tableId))
            {
                _transactionCache.Add(tableId, new Dictionary<long, long>());
            }

            // Dictionary.Add throws if the same key is added twice in one transaction.
            _transactionCache[tableId].Add(primaryKey, offset);
        }

        /// <summary>
        /// Gets the record offset from transaction cache.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <param name="primaryKey">The primary key.</param>
        /// <returns></returns>
        private long? GetOffsetFromTransactionCache(int tableId, long primaryKey)
        {
            if (_transactionCache.ContainsKey(tableId) && _transactionCache[tableId].ContainsKey(primaryKey))
            {
                return _transactionCache[tableId][primaryKey];
            }

            return null;
        }

        /// <summary>
        /// Finds the record offset in transaction cache.
        /// </summary>
        /// <param name="offset">The offset.</param>
        private bool FindInTransactionCache(long offset)
        {
            // This scans every table, so its cost grows with the number of records written in the
            // transaction.
            return _transactionCache.Values.Any(pair => pair.ContainsValue(offset));
        }

        /// <summary>
        /// Deletes record from transaction cache.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <param name="primaryKey">The primary key.</param>
        private void DeleteFromTransactionCache(int tableId, long primaryKey)
        {
            if (_transactionCache.ContainsKey(tableId) && _transactionCache[tableId].ContainsKey(primaryKey))
            {
                _transactionCache[tableId].Remove(primaryKey);
            }
        }

        /// <summary>
        /// Converts FreeOnRollback space to normal space 
        /// and unites normal spaces before and after the converted space.
        /// All united spaces are removed,
        /// the converted space becomes united.
        /// </summary>
        /// <param name="space">FreeOnRollback space to convert.</param>
        private void ConvertToNormalUnusedSpace(UnusedSpace space)
        {
            // A space taken from the free list during the transaction is free already in the
            // restored snapshot; adding it again would hand the same bytes out twice.
            if (_unusedSpaces.Any(x => x.UnusedSpaceType == SpaceType.Normal &&
                                       x.Offset <= space.Offset && space.Offset + space.Length <= x.Offset + x.Length))
            {
                _unusedSpaces.Remove(space);
                return;
            }

            // SingleOrDefault throws if two Normal spaces end at the same offset; the free list
            // must never hold overlapping spaces of the same type.
            var spaceBefore = _unusedSpaces.Where(x => 
                x.Offset + x.Length == space.Offset && 
                x.UnusedSpaceType == SpaceType.Normal).SingleOrDefault();

            var spaceAfter = _unusedSpaces.Where(x => 
                x.Offset == space.Offset + space.Length && 
                x.UnusedSpaceType == SpaceType.Normal).SingleOrDefault();

            if (spaceBefore != null && spaceAfter != null)
            {
                // Both neighbours merge into the earlier one: before (100, 20), space (120, 30),
                // after (150, 10) becomes (100, 60).
                spaceBefore.Length += space.Length + spaceAfter.Length;
                _unusedSpaces.Remove(spaceAfter);
            }
            else if (spaceBefore != null)
            {
                spaceBefore.Length += space.Length;
            }
            else if (spaceAfter != null)
            {
                // The following space is extended backwards so it starts where the converted space
                // starts.
                spaceAfter.Offset = space.Offset;
                spaceAfter.Length += space.Length;
            }
            else
            {
                _unusedSpaces.Add(new UnusedSpace
                                      {
                                          UnusedSpaceType = SpaceType.Normal,
                                          Offset = space.Offset,
                                          Length = space.Length
                                      });
            }

            // Callers may pass a space that is or is not in the list; it is removed only if
            // present.
            if (_unusedSpaces.Contains(space))
            {
                _unusedSpaces.Remove(space);
            }
        }

        /// <summary>
        /// Gets the unused spaces for rollback.
        /// </summary>
        /// <returns></returns>
        private List<UnusedSpace> GetUnusedSpacesForRollback()
        {
            return _unusedSpaces.Where(x => x.UnusedSpaceType == SpaceType.FreeOnRollback).ToList();
        }

        /// <summary>
        /// Write Primary Key record to index file.
        /// </summary>
        /// <param name="indexFileStream">Index file stream.</param>
        /// <param name="tableId">The table id.</param>
        /// <param name="value">Primary key value.</param>
        /// <param name="dataOffset">The data offset.</param>
        private void WritePrimaryKey(IStorageStream indexFileStream, int tableId, long value, long dataOffset)
        {
            // Key records are only ever appended; the stream is moved to the end if a header write
            // or offset update left it elsewhere.
            if (indexFileStream.Position != indexFileStream.Length)
                indexFileStream.Seek(0, SeekOrigin.End);

            // A primary key record is 1 type byte plus PRIMARY_KEY_LENGTH (20) bytes.
            indexFileStream.WriteByte((byte)IndexType.PrimaryKey);
            Write(indexFileStream, tableId);
            Write(indexFileStream, value);

            // The position of the 8-byte data offset is cached, so a later move of the record
            // rewrites those 8 bytes without searching.
            var dataOffsetPosition = indexFileStream.Position;
            Write(indexFileStream, dataOffset);

            KeysCache.StorePrimaryKey(tableId, value, dataOffsetPosition, dataOffset);
        }

        /// <summary>
        /// Write Foreign Key record to index file.
        /// </summary>
        /// <param name="indexFileStream">Index file stream.</param>
        /// <param name="parentTableId">Parent table id.</param>
        /// <param name="childTableId">Child table id.</param>
        /// <param name="parentPrimaryKeyValue">Parent Primary Key value.</param>
        /// <param name="childPrimaryKeyValue">Child Primary Key value.</param>
        /// <param name="parentOffset">Parent data offset.</param>
        /// <param name="childOffset">Child data offset.</param>
        private void WriteForeignKey(IStorageStream indexFileStream, 
                                            int parentTableId, 
                                            int childTableId, 
                                            long parentPrimaryKeyValue, 
                                            long childPrimaryKeyValue,
                                            long parentOffset,
                                            long childOffset)
        {
            if (indexFileStream.Position != indexFileStream.Length)
                indexFileStream.Seek(0, SeekOrigin.End);

            indexFileStream.WriteByte((byte)IndexType.ForeignKey);
            Write(indexFileStream, parentTableId);
            Write(indexFileStream, childTableId);
            Write(indexFileStream, parentPrimaryKeyValue);
            Write(indexFileStream, childPrimaryKeyValue);

            // This is the position of the parent offset; the child offset is always the next 8
            // bytes, as UpdateForeignKeyOffset assumes.
            var parentOffsetPosition = indexFileStream.Position;

            Write(indexFileStream, parentOffset);
            Write(indexFileStream, childOffset);

            KeysCache.StoreForeignKey(new ForeignKey(parentTableId,
                                                     childTableId,
                                                     parentPrimaryKeyValue,
                                                     childPrimaryKeyValue,
                                                     parentOffset,
                                                     childOffset), parentOffsetPosition);
        }

        /// <summary>
        /// Reads all PKs and FKs
        /// </summary>
        /// <param name="indexFileStream">The index file stream.</param>
        /// <param name="primaryKeyReader">The primary key reader.  It is called with the stream positioned after the record type byte.</param>
        /// <param name="foreignKeyReader">The foreign key reader.  It is called with the stream positioned after the record type byte.</param>
        private static void ReadIndices(IStorageStream indexFileStream,
                                        Func<IStorageStream, bool> primaryKeyReader,
                                        Func<IStorageStream, bool> foreignKeyReader)
        {
            //Loop to the end
            var fileLength = indexFileStream.Length;
            var continueFlag = true;

            // A reader returning false stops the scan; all readers here return true, so the whole
            // file is read.
            while (indexFileStream.Position < fileLength && continueFlag != false)
            {
                long startOfRecord;
                // A type byte that matches neither case is skipped one byte at a time, so stray
                // bytes do not stop the scan.
                switch ((IndexType)indexFileStream.ReadByte())
                {
                    //Start of PK record
                    case IndexType.PrimaryKey:
                        startOfRecord = indexFileStream.Position;
                        if (primaryKeyReader != null)
                        {
                            continueFlag = primaryKeyReader(indexFileStream);
                        }

                        // The stream is moved past the fixed-length record whatever the reader
                        // consumed, so a reader that reads only part of a record, or reads none of
                        // it, still leaves the next record aligned.
                        indexFileStream.Seek(startOfRecord + PRIMARY_KEY_LENGTH, SeekOrigin.Begin);

                        break;
                    case IndexType.ForeignKey:
                        //Start of FK record
                        startOfRecord = indexFileStream.Position;

                        if (foreignKeyReader != null)
                        {
                            continueFlag = foreignKeyReader(indexFileStream);
                        }

                        indexFileStream.Seek(startOfRecord + FOREIGN_KEY_LENGTH, SeekOrigin.Begin);

                        break;
                }
            }
        }

        /// <summary>
        /// Reads the index of data.
        /// </summary>
        private IndexCache ReadIndexCache()
        {
            var keysCache = new IndexCache();

            Func<IStorageStream, bool> primaryKeyReader = indexFileStream =>
            {
                int? tableId = null;
                long? primaryKeyValue = null;

                try
                {
                    tableId = ReadInt(indexFileStream);
                    primaryKeyValue = ReadLong(indexFileStream);

                    var primaryKeyDataOffsetPosition = indexFileStream.Position;
                    var primaryKeyDataOffset = ReadLong(indexFileStream);

                    keysCache.StorePrimaryKey(tableId.Value,
                                              primaryKeyValue.Value,
                                              primaryKeyDataOffsetPosition,
                                              primaryKeyDataOffset);
                }
                catch (EndOfStreamException)
                {
                    //Index file is corrupt - executes when database is closed after the record is committed but before primary key data is written into index file
                    if (tableId != null && primaryKeyValue != null)
                    {
                        // A key record cut off by the end of the file is queued for deletion only
                        // when its table id and key were read; a shorter fragment is simply
                        // dropped.
                        AddPrimaryKeyToDelete(tableId.Value, primaryKeyValue.Value);
                    }
                }

                return true;
            };

            Func<IStorageStream, bool> foreignKeyReader = indexFileStream =>
                                                              {
                                                                  int? childTableId = null;
                                                                  long? childPrimaryKeyValue = null;

                                                                  try
                                                                  {
                                                                      int parentTableId;
                                                                      long parentPrimaryKeyValue;

                                                                      parentTableId = ReadInt(indexFileStream);
                                                                      childTableId = ReadInt(indexFileStream);
                                                                      parentPrimaryKeyValue = ReadLong(indexFileStream);
                                                                      childPrimaryKeyValue = ReadLong(indexFileStream);

                                                                      var foreignKeyOffsetsPosition = indexFileStream.Position;

                                                                      var parentOffset = ReadLong(indexFileStream);
                                                                      var childOffset = ReadLong(indexFileStream);

                                                                      keysCache.StoreForeignKey(new ForeignKey(parentTableId,
                                                                                                               childTableId.Value,
                                                                                                               parentPrimaryKeyValue,
                                                                                                               childPrimaryKeyValue.Value,
                                                                                                               parentOffset,
                                                                                                               childOffset),
                                                                          foreignKeyOffsetsPosition);
                                                                  }
                                                                  catch (EndOfStreamException)
                                                                  {
                                                                      //Index file is corrupt - executes when database is closed after the record is committed but before foreign key data is written into index file
                                                                      if (childTableId != null && childPrimaryKeyValue != null)
                                                                      {
                                                                          // For a cut-off foreign key the child record is
                                                                          // queued for deletion, since its link to the parent
                                                                          // was never completely written.
                                                                          AddPrimaryKeyToDelete(childTableId.Value, childPrimaryKeyValue.Value);
                                                                      }
                                                                  }

                                                                  return true;
                                                              };

            // Key records start right after the header sections, so their lengths must be correct
            // before this seek.
            _indexFileStream.Seek(StartOfIndices, SeekOrigin.Begin);
            ReadIndices(_indexFileStream, primaryKeyReader, foreignKeyReader);
            return keysCache;
        }

        /// <summary>
        /// Counts the data records (primary keys written into index files) by table
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <returns></returns>
        private int CountPrimaryKeys(int tableId)
        {
            return KeysCache.GetPrimaryKeys(tableId).Count;
        }

        /// <summary>
        /// Gets ForeignKey by parent table Id, child Table Id and child primary key.
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="childPrimaryKey">The child primary key.</param>
        /// <param name="position">The position of found Foreign Key in cache.</param>
        private ForeignKey GetParentForeignKey(int parentTableId, int childTableId, long childPrimaryKey, long position)
        {
            // A link already queued for deletion counts as missing, so a parent unlinked in this
            // session is not loaded back.
            if (_foreignKeysToDelete.Any(x => x.ParentTableId == parentTableId && 
                                              x.ChildTableId == childTableId && 
                                              x.ChildPrimaryKeyValue == childPrimaryKey))
            {
                return null;
            }

            // position selects the n-th link for the same parent table, child table and child key,
            // in cache order; LoadEntireTree passes how many times that property was already
            // loaded.
            int index = 0;
            var childForeignKeys = KeysCache.GetForeignKeys().Where(item =>
                item.Key.ParentTableId == parentTableId &&
                item.Key.ChildTableId == childTableId &&
                item.Key.ChildPrimaryKeyValue == childPrimaryKey);

            foreach (var item in childForeignKeys)
            {
                if (index++ == position)
                {
                    return item.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the child foreign keys for the parent
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="parentPrimaryKey">The parent primary key.</param>
        /// <returns></returns>
        private List<ForeignKey> GetChildForeignKeys(int parentTableId, int childTableId, long parentPrimaryKey)
        {
            var childForeignKeys = new List<ForeignKey>();

            if (_foreignKeysToDelete.Any(x => x.ParentTableId == parentTableId &&
                                              x.ChildTableId == childTableId &&
                                              x.ParentPrimaryKeyValue == parentPrimaryKey))
            {
                return childForeignKeys;
            }

            var matchingForeignKeys = KeysCache.GetForeignKeys().Where(item =>
                item.Key.ParentTableId == parentTableId &&
                item.Key.ChildTableId == childTableId &&
                item.Key.ParentPrimaryKeyValue == parentPrimaryKey);

            foreach (var item in matchingForeignKeys)
            {
                childForeignKeys.Add(item.Key);
            }

            return childForeignKeys;
        }

        /// <summary>
        /// Checks if the Foreign Key exists.
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="parentPrimaryKey">The parent primary key.</param>
        /// <param name="childPrimaryKey">The child primary key.</param>
        private bool CheckForeignKeyExists(int parentTableId, int childTableId, long parentPrimaryKey, long childPrimaryKey)
        {
            var pairToDelete = _foreignKeysToDelete.FirstOrDefault(x => x.ParentTableId == parentTableId &&
                                                                        x.ChildTableId == childTableId &&
                                                                        x.ParentPrimaryKeyValue == parentPrimaryKey &&
                                                                        x.ChildPrimaryKeyValue == childPrimaryKey);

            if(pairToDelete != null)
            {
                // A link that is queued for deletion and then saved again is taken off the queue
                // and reported as existing, so it is kept instead of written twice.
                _foreignKeysToDelete.Remove(pairToDelete);
                return true;
            }

            var pairsForParent = KeysCache.GetForeignKeys().Where(item =>
                                                                  item.Key.ParentTableId == parentTableId &&
                                                                  item.Key.ChildTableId == childTableId &&
                                                                  item.Key.ParentPrimaryKeyValue == parentPrimaryKey &&
                                                                  item.Key.ChildPrimaryKeyValue == childPrimaryKey);

            return pairsForParent.Any();
        }

        /// <summary>
        /// Enqueues ForeignKeys that should be deleted.
        /// When child record is deleted all Foreign Keys
        /// to parents should be deleted.
        /// Parents records are deleted on ReIndex or Pack process.
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="parentPrimaryKey">The parent primary key.</param>
        private void DeleteForeignKeysForParent(int parentTableId, int childTableId, long parentPrimaryKey)
        {
            var pairsForDelete = KeysCache.GetForeignKeys().Where(item =>
                                                                  item.Key.ParentTableId == parentTableId &&
                                                                  item.Key.ChildTableId == childTableId &&
                                                                  item.Key.ParentPrimaryKeyValue == parentPrimaryKey);

            foreach (var cacheItem in pairsForDelete)
            {
                var pairsForDeleteExist = _foreignKeysToDelete.Where(key => 
                    key.ParentTableId == parentTableId && 
                    key.ChildTableId == childTableId && 
                    key.ParentPrimaryKeyValue == parentPrimaryKey &&
                    key.ChildPrimaryKeyValue == cacheItem.Key.ChildPrimaryKeyValue);

                if (!pairsForDeleteExist.Any())
                {
                    _foreignKeysToDelete.Add(cacheItem.Key);
                }
            }
        }

        /// <summary>
        /// Enqueues ForeignKeys that should be deleted.
        /// When parent record is deleted all Foreign Keys
        /// to childs should be deleted.
        /// Childs records are not deleted in this case, because:
        ///     On next Rollback operation, or on normal open 
        ///     (when database was not closed normally), 
        ///     parent records are removed, so child records
        ///     become unused.
        /// If child record is deleted manually (not by the parent),
        /// when Rollback or Pack are made, parent becames
        /// unused as well.
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="childPrimaryKey">The child's primary key.</param>
        private void DeleteForeignKeysForChild(int parentTableId, int childTableId, long childPrimaryKey)
        {
            var pairsForDelete = KeysCache.GetForeignKeys().Where(item =>
                                                                  item.Key.ParentTableId == parentTableId &&
                                                                  item.Key.ChildTableId == childTableId &&
                                                                  item.Key.ChildPrimaryKeyValue == childPrimaryKey);

            foreach (var cacheItem in pairsForDelete)
            {
                //If Key for delete and this parent id / child id pair does not exist
                var pairsForDeleteExist = _foreignKeysToDelete.Where(key => 
                    key.ParentTableId == parentTableId && 
                    key.ChildTableId == childTableId && 
                    key.ParentPrimaryKeyValue == cacheItem.Key.ParentPrimaryKeyValue && 
                    key.ChildPrimaryKeyValue == childPrimaryKey);
                
                if (!pairsForDeleteExist.Any())
                {
                    _foreignKeysToDelete.Add(cacheItem.Key);
                }
            }
        }

        /// <summary>
        /// This method copies index entries from one file to another.
        /// If there were transactions and records were deleted from transaction,
        /// deleted records are added to unused spaces list.
        /// </summary>
        private void CopyIndices(IStorageStream input, IStorageStream output)
        {
            // primaryKeysToCheck holds keys whose ancestor tables have deletions; they are only
            // decided after every foreign key is read.
            var primaryKeysToCheck = new Dictionary<int, Dictionary<long, long>>();
            var foreignKeys = new List<ForeignKey>();

            //primaryKeyReader reads all primary keys from input stream and writes them to output stream or logs them as 
            //  potentially deleted (if PK corresponds a child of parent which was deleted)
            //  or as candidate to check (when there are deleted parent and child, 
            //  'cause this can be a chain of child records PKs)

            //foreignKeyReader stores all FKs to the list for future check if they follow 'deleted' chain of PKs.
            Func<IStorageStream, bool> primaryKeyReader = indexFileStream =>
            {
                // When the cache holds the keys, _currentPrimaryKey supplies the fields and the
                // stream is null and never read.
                var tableId = _currentPrimaryKey == null ? ReadInt(indexFileStream) : _currentPrimaryKey.TableId;
                var type = GetTypeForTableId(tableId);

                // Rows of truncated tables are dropped. Only the first table in the list, the one
                // Truncate was called for, counts toward the delete total and fires AfterDelete;
                // their key value is not read, so 0 is passed as the instance.
                var index = _tablesToDelete.IndexOf(tableId);
                if (index >= 0)
                {
                    if (index == 0)
                    {
                        _deletedPrimaryKeysNumber++;
                        ExecuteTriggers(type, 0, TriggerAction.AfterDelete);
                    }
                    return true;
                }

                var primaryKey = _currentPrimaryKey == null ? ReadLong(indexFileStream) : _currentPrimaryKey.Value;

                //Data offset could be shifted because of Transaction
                //So we look first if there is an actual offset
                long? dataOffset = null;
                if (_newOffsets.ContainsKey(tableId) && _newOffsets[tableId].ContainsKey(primaryKey))
                {
                    dataOffset = _newOffsets[tableId][primaryKey];
                }

                //If there was no shifted offset we read it from index
                if (dataOffset == null)
                {
                    // The stored offset is read only when no pending offset exists; in stream mode
                    // the fixed-length skip in ReadIndices realigns the stream either way.
                    dataOffset = _currentPrimaryKey==null?ReadLong(indexFileStream):_currentPrimaryKey.Offset;
                }

                if (_primaryKeysToDelete.Count > 0)
                {
                    if ((_primaryKeysToDelete.ContainsKey(tableId) && _primaryKeysToDelete[tableId].Contains(primaryKey)))
                    {
                        _deletedPrimaryKeysNumber++;
                        ExecuteTriggers(type, primaryKey, TriggerAction.AfterDelete);

                        return true;
                    }

                    // Parent tables are searched transitively, so a grandchild of a deleted record
                    // is held back for the chain check too.
                    var parentTableIds = GetParentTablesId(tableId);
                    foreach (var parentTableId in parentTableIds)
                    {
                        if (_primaryKeysToDelete.ContainsKey(parentTableId))
                        {
                            if (primaryKeysToCheck.ContainsKey(tableId))
                            {
                                // Dictionary.Add throws if one table holds the same key twice in
                                // the index.
                                primaryKeysToCheck[tableId].Add(primaryKey, dataOffset.Value);
                            }
                            else
                            {
                                primaryKeysToCheck.Add(tableId, new Dictionary<long, long> 
                                                                    { { primaryKey, dataOffset.Value } });
                            }

                            return true;
                        }
                    }
                }

                // Kept keys are written to the new index in the order read, with their current
                // offsets.
                WritePrimaryKey(output, tableId, primaryKey, dataOffset.Value);
                return true;
            };

            Func<IStorageStream, bool> foreignKeyReader = indexFileStream =>
            {
                var parentTableId = _currentForeignKey == null ? ReadInt(indexFileStream) : _currentForeignKey.ParentTableId;
                // Links whose parent or child table is truncated are dropped.
                if (_tablesToDelete.Contains(parentTableId))
                {
                    return true;
                }

                var childTableId = _currentForeignKey == null ? ReadInt(indexFileStream) : _currentForeignKey.ChildTableId;
                if (_tablesToDelete.Contains(childTableId))
                {
                    return true;
                }

                var parentPrimaryKeyValue = _currentForeignKey == null ? ReadLong(indexFileStream) : _currentForeignKey.ParentPrimaryKeyValue;
                var childPrimaryKeyValue = _currentForeignKey == null ? ReadLong(indexFileStream) : _currentForeignKey.ChildPrimaryKeyValue;

                // Links to a deleted child are dropped at once; links to a deleted parent are kept
                // so the chain check can follow them.
                if (_primaryKeysToDelete.ContainsKey(childTableId) &&
                    _primaryKeysToDelete[childTableId].Contains(childPrimaryKeyValue))
                {
                    return true;
                }

                var parentDataOffset = _currentForeignKey == null ? ReadLong(indexFileStream) : _currentForeignKey.ParentOffset;
                var childDataOffset = _currentForeignKey == null ? ReadLong(indexFileStream) : _currentForeignKey.ChildOffset;

                if (_newOffsets.ContainsKey(parentTableId) && _newOffsets[parentTableId].ContainsKey(parentPrimaryKeyValue))
                {
                    parentDataOffset = _newOffsets[parentTableId][parentPrimaryKeyValue];
                }
                if (_newOffsets.ContainsKey(childTableId) && _newOffsets[childTableId].ContainsKey(childPrimaryKeyValue))
                {
                    childDataOffset = _newOffsets[childTableId][childPrimaryKeyValue];
                }
                // Foreign keys are only collected here; they are written after the primary keys so
                // the deleted-parent chains can remove some of them first.
                foreignKeys.Add(new ForeignKey(parentTableId,
                                        childTableId,
                                        parentPrimaryKeyValue,
                                        childPrimaryKeyValue,
                                        parentDataOffset,
                                        childDataOffset));

                return true;
            };

            if (_indexCache == null)
            {
                _currentPrimaryKey = null;
                _currentForeignKey = null;

                ReadIndices(input, primaryKeyReader, foreignKeyReader);
            }
            else
            {
                var primaryKeys = KeysCache.GetPrimaryKeys();
                foreach (var primaryKey in primaryKeys)
                {
                    _currentPrimaryKey = primaryKey;
                    // Each key is removed from the cache before processing; the primary key reader
                    // writes the kept ones back through WritePrimaryKey, which stores them again
                    // with their new index positions.
                    KeysCache.DeletePrimaryKey(primaryKey.TableId, primaryKey.Value);
                    primaryKeyReader(null);
                }

                var foreignKeysItems = KeysCache.GetForeignKeys();
                foreach (var foreignKeysItem in foreignKeysItems)
                {
                    _currentForeignKey = foreignKeysItem.Key;
                    foreignKeyReader(null);
                }

                // The old foreign key entries go from the cache in one step; WriteForeignKey below
                // adds back those that are kept.
                KeysCache.DeleteForeignKeys();
            }

            //Add candidate PrimaryKeys to output and 
            //Add FreeOnRollback spaces (with deleted PKs)
            //    because of transaction operation
            var foreignKeysToDeleteFromFoundItems = new List<ForeignKey>();
            foreach (KeyValuePair<int, Dictionary<long, long>> primaryKeyToCheck in primaryKeysToCheck)
            {
                foreach (long primaryKey in primaryKeyToCheck.Value.Keys)
                {
                    // A held-back key is deleted when some chain of links leads to a deleted
                    // parent; its links go too, and it is queued for the index cleanup in
                    // RemoveKeysFromIndex.
                    if (CheckIsChildOfDeletedItem(primaryKeyToCheck.Key, primaryKey, foreignKeys))
                    {
                        foreignKeysToDeleteFromFoundItems.AddRange(foreignKeys.Where(
                             x => x.ChildTableId == primaryKeyToCheck.Key && x.ChildPrimaryKeyValue == primaryKey));

                        _deletedPrimaryKeysNumber++;
                        ExecuteTriggers(GetTypeForTableId(primaryKeyToCheck.Key), primaryKey, TriggerAction.AfterDelete);
                        AddPrimaryKeyToDelete(primaryKeyToCheck.Key, primaryKey);
                    }
                    else
                    {
                        // Keys whose parents all survive are written after the directly kept keys,
                        // so key order in the index can change.
                        WritePrimaryKey(output, primaryKeyToCheck.Key, primaryKey,
                                        primaryKeysToCheck[primaryKeyToCheck.Key][primaryKey]);
                    }
                }
            }

            //Write remaining Foreign Keys to output
            foreach (var foreignKey in foreignKeys)
            {
                if (foreignKeysToDeleteFromFoundItems.Contains(foreignKey))
                {
                    continue;
                }
                if (_foreignKeysToDelete.Any(
                    x => x.ParentTableId == foreignKey.ParentTableId && 
                         x.ChildTableId == foreignKey.ChildTableId && 
                         x.ParentPrimaryKeyValue == foreignKey.ParentPrimaryKeyValue && 
                         x.ChildPrimaryKeyValue == foreignKey.ChildPrimaryKeyValue))
                {
                    continue;
                }
                WriteForeignKey(output, foreignKey.ParentTableId, foreignKey.ChildTableId,
                    foreignKey.ParentPrimaryKeyValue, foreignKey.ChildPrimaryKeyValue,
                    foreignKey.ParentOffset, foreignKey.ChildOffset);
            }
            // Pending link deletions have now been applied to the new index.
            _foreignKeysToDelete.Clear();
        }

        /// <summary>
        /// Gets the Type, which Id is tableId.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <returns>Type.</returns>
        private Type GetTypeForTableId(int tableId)
        {
            // Returns null for a table id with no registered type, as CheckDatabaseCorruption
            // expects.
            return _tablesId.Where(table => table.Value == tableId).Select(
                             table => table.Key).FirstOrDefault();
        }

        /// <summary>
        /// Checks if the record primary key is child of deleted item.
        /// </summary>
        /// <param name="childTableId">The child table id.</param>
        /// <param name="childPrimaryKeyValue">The child primary key value.</param>
        /// <param name="foreignKeys">The foreign keys.</param>
        /// <returns>
        ///   <c>true</c> if it is [child of deleted item] [the specified child table id]; otherwise, <c>false</c>.
        /// </returns>
        private bool CheckIsChildOfDeletedItem(int childTableId, long childPrimaryKeyValue, 
            IEnumerable<ForeignKey> foreignKeys)
        {
            // A breadth-first walk up the parent links, starting at this record. Example: with
            // links Order→Line and Line→Detail and Order 5 deleted, Detail reaches Order 5 through
            // Line and is deleted.
            var queueForSearch = new Queue<ForeignKey>();
            foreach (var foreignKey in foreignKeys.Where(x => 
                x.ChildTableId == childTableId && x.ChildPrimaryKeyValue == childPrimaryKeyValue))
            {
                queueForSearch.Enqueue(foreignKey);
            }

            while (queueForSearch.Count != 0)
            {
                var searchKey = queueForSearch.Dequeue();
                if (_primaryKeysToDelete.ContainsKey(searchKey.ParentTableId) &&
                    _primaryKeysToDelete[searchKey.ParentTableId].Contains(searchKey.ParentPrimaryKeyValue))
                    return true;

                // Parents are queued without tracking visited links, so a cycle of links that
                // never reaches a deleted record keeps the walk going.
                foreach (var foreignKey in foreignKeys.Where(x => x.ChildTableId == searchKey.ParentTableId
                    && x.ChildPrimaryKeyValue == searchKey.ParentPrimaryKeyValue))
                {
                    queueForSearch.Enqueue(foreignKey);
                }
            }
            return false;
        }

        /// <summary>
        /// Updates file if anything was changed.
        /// </summary>
        private void UpdateIndexIfDirty()
        {
            // The full rewrite is only done for new table relationships or pending deletes; plain
            // inserts and updates only need a flush.
            if (_relationshipAdded || _primaryKeysToDelete.Count > 0)
            {
                ForceUpdateIndexFile(false);
            }
            else
            {
                // Inside a transaction even the flush waits until commit.
                if (!IsTransactionOpen)
                {
                    Flush();
                }
            }
        }

        /// <summary>
        /// Forces the update index file.
        /// </summary>
        private void ForceUpdateIndexFile(bool forceCalcUnusedSpaces)
        {
            var hasChanges = false;

            _indexFileStream.Seek(0, SeekOrigin.Begin);
            // The whole index is copied to a .tmp file and the real index is recreated from it,
            // because the header sections can change length and shift every key record.
            using (var tempFileStream = _storage.StreamFactory(TempFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                _storage.CopyStream(_indexFileStream, tempFileStream);

                _indexFileStream.Close();
                // The old key start must be found with the old section lengths, before the Write
                // calls below recompute them. Moving this seek after them reads from the wrong
                // place.
                tempFileStream.Seek(StartOfIndices, SeekOrigin.Begin);
                _indexFileStream = _storage.StreamFactory(IndexFilePath, FileMode.Create, FileAccess.ReadWrite);

                // The header is written in on-disk order; each Write updates its section length
                // field as it goes.
                WriteVersion(_indexFileStream, DatabaseFileVersion);
                WriteDatabaseState(_databaseState);
                WriteOpenState(_openState);
                WriteTablesDefinition();
                WriteTablesReferences();
                WriteUnusedSpaces();

                if (NothingDeletedOrMoved() && !forceCalcUnusedSpaces)
                {
                    // Nothing to filter, so the key records are copied byte for byte after the new
                    // header.
                    if (tempFileStream.Length > tempFileStream.Position)
                    {
                        if (_indexCache != null)
                        {
                            // The cached index positions are shifted by the difference between the
                            // new and old key start. Example: if the new header is 17 bytes
                            // longer, every cached position moves up by 17.
                            KeysCache.SeekIndexOffsets(_indexFileStream.Position - tempFileStream.Position);
                        }

                        _storage.CopyStream(tempFileStream, _indexFileStream);
                    }
                }
                else
                {
                    // Deletes, moves or a forced recalculation need each key record filtered and
                    // rewritten.
                    CopyIndices(tempFileStream, _indexFileStream);
                    hasChanges = true;

                    //If database is in transaction mode we calculate only
                    //DeleteOnRollback usespaces
                    if (IsTransactionOpen)
                    {
                        foreach (var primaryKeyToDelete in _primaryKeysToDelete)
                        {
                            foreach (var primaryKey in primaryKeyToDelete.Value)
                            {
                                // Inside a transaction only records written during it, found in
                                // the transaction cache, free their space early; older records
                                // keep theirs until commit so rollback can restore them.
                                var offset = GetOffsetFromTransactionCache(
                                                                primaryKeyToDelete.Key, primaryKey);

                                if (offset != null)
                                {
                                    var spaces = _unusedSpaces.Where(space => space.Offset == offset.Value &&
                                        space.UnusedSpaceType == SpaceType.FreeOnRollback);

                                    var space = spaces.SingleOrDefault();

                                    if (space != null)
                                    {
                                        ConvertToNormalUnusedSpace(space);
                                    }
                                    DeleteFromTransactionCache(primaryKeyToDelete.Key, primaryKey);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside a transaction the free list is rebuilt from scratch by walking
                        // the primary keys.
                        CalculateUnusedSpaces();
                    }

                    // The pending offsets are now part of the new index.
                    _newOffsets.Clear();
                }
            }

            // The temp copy is deleted after the using block has closed it.
            _storage.DeleteFile(TempFilePath);

            _relationshipAdded = false;

            if (hasChanges)
            {
                // Deleted keys are removed from the custom indexes only after the rewrite has
                // applied them.
                RemoveKeysFromIndex();
            }

            Flush();
        }

        /// <summary>
        /// Determines whether nothing was deleted or moved.
        /// </summary>
        /// <returns></returns>
        private bool NothingDeletedOrMoved()
        {
            // True only when no deletes, truncation, dropped links or moved records are pending;
            // this gate lets most rewrites copy the key records as raw bytes.
            return _tablesToDelete.Count == 0 && _primaryKeysToDelete.Count == 0 && _foreignKeysToDelete.Count == 0 && _newOffsets.Count == 0;
        }

        /// <summary>
        /// Removes deleted items from indexes
        /// </summary>
        private void RemoveKeysFromIndex()
        {
            // A copy is taken and the original cleared first, so whatever RemoveObjectFromIndexes
            // does cannot change the set being iterated.
            var toDelete = new Dictionary<int, List<long>>(_primaryKeysToDelete);
            _primaryKeysToDelete.Clear();

            foreach (KeyValuePair<int, List<long>> pair in toDelete)
            {
                if (_indexLogic.GetIndexesForType(pair.Key).Count > 0)
                {
                    foreach (long primaryKeyValue in pair.Value)
                    {
                        _indexLogic.RemoveObjectFromIndexes(pair.Key,primaryKeyValue);
                    }

                    // Inside a transaction dirty indexes stay in memory until CommitTransaction
                    // saves them.
                    if (!IsTransactionOpen)
                    {
                        _indexLogic.SaveTableIndexIfDirty(pair.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the data file.
        /// </summary>
        private long UpdateDataFile()
        {
            // Cached lengths are keyed by offset; every record may move here, so the cache is
            // cleared.
            _dataRecordLengthsCache.Clear();
            _unusedSpaces.Clear();

            _dataFileStream.Seek(0, SeekOrigin.Begin);

            long reducedSizeBy;
            using (var tempFileStream = _storage.StreamFactory(TempFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                _storage.CopyStream(_dataFileStream, tempFileStream);

                _dataFileStream.Close();
                // FileMode.Create truncates the data file; records are written back one after
                // another from the temp copy, which closes every gap.
                _dataFileStream = _storage.StreamFactory(DataFilePath, FileMode.Create, FileAccess.ReadWrite);

                WriteVersion(_dataFileStream, DatabaseFileVersion);

                var primaryKeysToCheck = new Dictionary<int, Dictionary<long, long>>();

                Func<IStorageStream, bool> primaryKeyReader = indexFileStream =>
                {
                    var tableId = _currentPrimaryKey == null ? ReadInt(indexFileStream) : _currentPrimaryKey.TableId;
                    var primaryKey = _currentPrimaryKey==null?ReadLong(indexFileStream):_currentPrimaryKey.Value;
                    var dataOffset = _currentPrimaryKey==null?ReadLong(indexFileStream):_currentPrimaryKey.Offset;
                    // Records are appended in index order, so each new offset is the current end
                    // of the data file.
                    var newOffset = _dataFileStream.Position;

                    tempFileStream.Seek(dataOffset, SeekOrigin.Begin);
                    // The stored bytes are decoded and written again with the current DataFormat,
                    // so packing also re-encodes every record in today's format and password.
                    WriteDataRecord(ReadRecordFromDatabase(tempFileStream), true, false);

                    // A record already at its new offset needs no key updates.
                    if (newOffset == dataOffset)
                    {
                        return true;
                    }

                    if (_currentPrimaryKey == null)
                    {
                        // In stream mode the reader has just read the 8-byte data offset, so it
                        // steps back 8 bytes and overwrites it in place.
                        indexFileStream.Seek(-8, SeekOrigin.Current);
                        Write(indexFileStream, newOffset);
                    }
                    else
                    {
                        var indexOffset = KeysCache.GetPrimaryKeyIndexOffset(_currentPrimaryKey.TableId, _currentPrimaryKey.Value);
                        if (indexOffset != null)
                        {
                            UpdatePrimaryKeyOffset(indexOffset.Value, newOffset);
                        }
                        KeysCache.UpdatePrimaryKeyDataOffset(_currentPrimaryKey.TableId, _currentPrimaryKey.Value, newOffset);
                    }

                    // Only tables in a relationship have offsets copied into foreign key records,
                    // so only their new offsets are recorded.
                    if (CheckIsParentOrChildTable(tableId))
                    {
                        if (primaryKeysToCheck.ContainsKey(tableId))
                        {
                            primaryKeysToCheck[tableId].Add(primaryKey, newOffset);
                        }
                        else
                        {
                            primaryKeysToCheck.Add(tableId, new Dictionary<long, long> { { primaryKey, newOffset } });
                        }
                    }

                    return true;
                };

                Func<IStorageStream, bool> foreignKeyReader = indexFileStream =>
                {
                    var parentTableId = _currentForeignKey==null?ReadInt(indexFileStream): _currentForeignKey.ParentTableId;
                    var childTableId = _currentForeignKey == null ? ReadInt(indexFileStream) : _currentForeignKey.ChildTableId;

                    var parentPrimaryKeyValue = _currentForeignKey==null?ReadLong(indexFileStream): _currentForeignKey.ParentPrimaryKeyValue;
                    var childPrimaryKeyValue = _currentForeignKey == null ? ReadLong(indexFileStream) : _currentForeignKey.ChildPrimaryKeyValue;
                    
                    // Primary key records come before foreign key records in the scan only if the
                    // file orders them so, since foreign keys look up offsets recorded by the
                    // primary key reader.
                    if (primaryKeysToCheck.ContainsKey(parentTableId) &&
                        primaryKeysToCheck[parentTableId].ContainsKey(parentPrimaryKeyValue))
                    {
                        var newOffset = primaryKeysToCheck[parentTableId][parentPrimaryKeyValue];

                        if (_currentForeignKey == null)
                        {
                            // In stream mode the stream stands at the parent offset field, right
                            // after the four key fields were read.
                            Write(indexFileStream, newOffset);
                        }
                        else
                        {
                            var indexOffset = KeysCache.GetForeignKeyIndexOffset(_currentForeignKey);
                            if (indexOffset != null)
                            {
                                UpdateForeignKeyOffset(indexOffset.Value, newOffset, true);
                            }

                            _currentForeignKey.ParentOffset = newOffset;
                        }
                    }
                    else if (_currentForeignKey == null)
                    {
                        // An unmoved parent's offset is stepped over, so the stream stands at the
                        // child offset field.
                        indexFileStream.Seek(8, SeekOrigin.Current);
                    }

                    if (primaryKeysToCheck.ContainsKey(childTableId) &&
                        primaryKeysToCheck[childTableId].ContainsKey(childPrimaryKeyValue))
                    {
                        var newOffset = primaryKeysToCheck[childTableId][childPrimaryKeyValue];

                        if (_currentForeignKey == null)
                        {
                            Write(indexFileStream, newOffset);
                        }
                        else
                        {
                            var indexOffset = KeysCache.GetForeignKeyIndexOffset(_currentForeignKey);
                            if (indexOffset != null)
                            {
                                UpdateForeignKeyOffset(indexOffset.Value, newOffset, false);
                            }

                            _currentForeignKey.ChildOffset = newOffset;
                        }
                    }

                    return true;
                };

                if (_indexCache == null)
                {
                    _currentPrimaryKey = null;
                    _currentForeignKey = null;

                    _indexFileStream.Seek(StartOfIndices, SeekOrigin.Begin);
                    ReadIndices(_indexFileStream, primaryKeyReader, foreignKeyReader);
                }
                else
                {
                    foreach (var primaryKey in KeysCache.GetPrimaryKeys())
                    {
                        _currentPrimaryKey = primaryKey;
                        primaryKeyReader(null);
                    }

                    foreach (var foreignKeysItem in KeysCache.GetForeignKeys())
                    {
                        _currentForeignKey = foreignKeysItem.Key;
                        foreignKeyReader(null);
                    }
                }

                // The saving is the temp copy's length minus the packed length; for example 50000
                // and 42000 give 8000.
                reducedSizeBy = tempFileStream.Length - _dataFileStream.Length;
            }

            _storage.DeleteFile(TempFilePath);

            return reducedSizeBy;
        }

        /// <summary>
        /// Calculates the unused spaces in data file.
        /// </summary>
        private void CalculateUnusedSpaces()
        {
            //Used to determine if we are on a TableIndex record 
            //- these records must not be optimized because
            //we have to update both index and data
            //- so we make padding after TableIndex records
            //for future updates
            var tableIndexId = GetTableId(typeof(TableIndex));

            _unusedSpaces.Clear();

            var primaryKeys = KeysCache.GetPrimaryKeys();
            if (primaryKeys.Count > 0)
            {
                // Data records start right after the 8-byte version header of the data file.
                var offset = (long)VERSION_LENGTH;
                var afterTableIndex = false;
                // This walk assumes the keys come in ascending offset order; a gap is any distance
                // between the end of one record and the start of the next.
                foreach (var primaryKey in primaryKeys)
                {
                    // Example: a record ends at 120 and the next starts at 150, so a 30-byte space
                    // at 120 is added.
                    if (offset < primaryKey.Offset)
                    {
                        _unusedSpaces.Add(new UnusedSpace
                        {
                            UnusedSpaceType = afterTableIndex
                                ? SpaceType.IndexPadding
                                : SpaceType.Normal,
                            Offset = offset,
                            Length = primaryKey.Offset - offset
                        });
                                                  
                    }

                    // The record length includes its format byte and 4-byte length prefix.
                    offset = primaryKey.Offset + GetDataRecordLength(primaryKey.Offset);
                    afterTableIndex = primaryKey.TableId == tableIndexId;
                }

                // Bytes after the last record, up to the file end, are free too.
                if (offset < DataFileSize)
                {
                    _unusedSpaces.Add(new UnusedSpace
                                          {
                                              UnusedSpaceType = SpaceType.Normal,
                                              Offset = offset,
                                              Length = DataFileSize - offset
                                          });
                }
            }
            else if (DataFileSize > VERSION_LENGTH)
            {
                // With no records, everything after the 8-byte header is one free space.
                _unusedSpaces.Add(new UnusedSpace
                                      {
                                          UnusedSpaceType = SpaceType.Normal,
                                          Offset = VERSION_LENGTH,
                                          Length = DataFileSize-VERSION_LENGTH
                                      });
            }
        }

        /// <summary>
        /// Combines the arrays.
        /// </summary>
        /// <param name="arrays">The arrays.</param>
        /// <returns></returns>
        private static byte[] CombineArrays(byte[][] arrays)
        {
            var numberOfBytes = 0;

            for (var i = 0; i < arrays.GetLength(0); i++)
            {
                numberOfBytes += arrays[i].Length;
            }

            var combinedArray = new byte[numberOfBytes];

            var offset = 0;
            for (var i = 0; i < arrays.GetLength(0); i++)
            {
                // Arrays are joined in order, so the table id comes first and the type name
                // second.
                arrays[i].CopyTo(combinedArray, offset);
                offset += arrays[i].Length;
            }

            return combinedArray;
        }

        /// <summary>
        /// Determines whether [is i list] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns><c>true</c> if [is i list] [the specified type]; otherwise, <c>false</c>.</returns>
        private static bool IsIList(Type type)
        {
            // Only the generic IList<T> is recognised; a type that only implements the non-generic
            // IList is not treated as a list.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
            {
                return true;
            }

            foreach (var interfaceType in type.GetInterfaces())
            {
                if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IList<>))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets all child tables for the Parent table.  This includes child and grandchild tables.
        /// </summary>
        /// <param name="parentTableId">The parent table id.</param>
        /// <returns>List of ChildTable IDs and GrandChild Table IDs</returns>
        private IEnumerable<int> GetChildTablesId(int parentTableId)
        {
            var allChildTablesId = new List<int>();
            var parentQueue = new Queue<int>();

            // Breadth-first over the parent→children map, so grandchildren are included. A table
            // reachable by two paths appears twice, and a cycle never ends.
            parentQueue.Enqueue(parentTableId);

            while (parentQueue.Count > 0)
            {
                var currentParentTableId = parentQueue.Dequeue();

                if (_tablesReferences.ContainsKey(currentParentTableId))
                {
                    foreach (var childTableId in _tablesReferences[currentParentTableId])
                    {
                        allChildTablesId.Add(childTableId);
                        parentQueue.Enqueue(childTableId);
                    }
                }
            }

            return allChildTablesId;
        }

        /// <summary>
        /// Gets all of the Parent Tables for a given childTableId
        /// </summary>
        /// <param name="childTableId">The child table id.</param>
        private IEnumerable<int> GetParentTablesId(int childTableId)
        {
            var allParentTablesId = new List<int>();
            var childTablequeue = new Queue<int>();

            childTablequeue.Enqueue(childTableId);

            while (childTablequeue.Count > 0)
            {
                var currentTableId = childTablequeue.Dequeue();

                // Every parent is scanned for each table dequeued, so parents are found
                // transitively; the same cycle rule holds.
                foreach (var pair in _tablesReferences)
                {
                    if (pair.Value.Contains(currentTableId))
                    {
                        allParentTablesId.Add(pair.Key);
                        childTablequeue.Enqueue(pair.Key);
                    }
                }
            }

            return allParentTablesId;
        }

        /// <summary>
        /// Checks that the table is either a parent or child.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        private bool CheckIsParentOrChildTable(int tableId)
        {
            // A table is related if it appears as a parent key or in any child list.
            return _tablesReferences.ContainsKey(tableId) || _tablesReferences.Values.Any(x => x.Contains(tableId));
        }

        /// <summary>
        /// Traverses the entire structure of the object graph
        /// </summary>
        /// <param name="theObject">The object.</param>
        /// <param name="theType">Type of the object.</param>
        /// <param name="primaryKey">The object primary key.</param>
        private void LoadEntireTree(object theObject, Type theType, long primaryKey)
        {
            // A null read, such as a record whose bytes failed to deserialize, loads no tree.
            if (theObject == null) return;

            var loadQueue = new Queue<LoadItem>();
            var loadedItems = new List<LoadItem>();

            //theObject is root
            loadQueue.Enqueue(new LoadItem { Value = theObject, Type = theType, PrimaryKey = primaryKey });

            //1st dimension = Object of interest
            //2nd dimension = Type of Object of interest
            var readParent = new Dictionary<object, Dictionary<Type, int>>();
            var readChild = new Dictionary<object, Dictionary<Type, int>>();

            while (loadQueue.Count > 0)
            {
                var queueItem = loadQueue.Dequeue();

                //If the load item has a relationship it means it is a child property
                if (queueItem.Relationship != null)
                {
                    //LoadParent
                    if (queueItem.Relationship.Value == Relationship.Parent)
                    {
                        var instance = queueItem.RelationshipValue;
                        var instanceType = queueItem.Type;

                        if (!readParent.ContainsKey(instance))
                        {
                            // The first occurrence starts at 0; later ones increment, giving 0, 1,
                            // 2 as link positions.
                            readParent.Add(instance,new Dictionary<Type, int>{{instanceType,0}});
                        }
                        else
                        {
                            if (!readParent[instance].ContainsKey(instanceType))
                            {
                                readParent[instance].Add(instanceType, 0);
                            }
                            else
                            {
                                readParent[instance][instanceType]++;
                            }
                        }

                        // A missing parent skips both the assignment and the walk into that item's
                        // relationships.
                        if (!LoadParent(queueItem, readParent[instance][instanceType]))
                        {
                            continue;
                        }
                    }
                    else //LoadChild
                    {
                        var instance = queueItem.RelationshipValue;
                        var instanceType = queueItem.Type;

                        if (!readChild.ContainsKey(instance))
                        {
                            readChild.Add(instance, new Dictionary<Type, int> { { instanceType, 0 } });
                        }
                        else
                        {
                            if (!readChild[instance].ContainsKey(instanceType))
                            {
                                readChild[instance].Add(instanceType, 0);
                            }
                            else
                            {
                                readChild[instance][instanceType]++;
                            }
                        }

                        // List and array children are assigned inside LoadChild, which returns
                        // false so they are not assigned again below.
                        if (!LoadChild(loadQueue, queueItem, readChild[instance][instanceType]))
                        {
                            continue;
                        }
                    }

                    if (queueItem.Field != null)
                    {
                        queueItem.Field.SetValue(queueItem.RelationshipValue, queueItem.Value);
                    }
                    else if (queueItem.Property != null)
                    {
                        queueItem.Property.SetValue(queueItem.RelationshipValue, queueItem.Value, null);
                    }
                }

                // Fields are handled before properties, so an item reached through both is queued
                // twice.
                LoadParentFields(loadQueue, queueItem, loadedItems);
                LoadParentProperties(loadQueue, queueItem, loadedItems);

                // An item is marked loaded only after its relationships are queued, so later items
                // can reuse it by type.
                loadedItems.Add(queueItem);
            }
        }

        /// <summary>
        /// Loads the parent property.
        /// </summary>
        /// <param name="loadQueue">The load queue.</param>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="loadedItems">The loaded items.</param>
        private void LoadParentProperties(Queue<LoadItem> loadQueue, LoadItem queueItem, IEnumerable<LoadItem> loadedItems)
        {
            foreach (var foreignKeyProperty in GetTypeForeignKeyProperties(queueItem.Type))
            {
                // A parent of the same type that is already loaded is reused instead of read
                // again, which ends back-references from a child to its parent.
                if (((!queueItem.Relationship.HasValue || queueItem.Relationship == Relationship.Child)
                     && foreignKeyProperty.Value == Relationship.Parent)
                    || (queueItem.Relationship == Relationship.Child && foreignKeyProperty.Value == Relationship.Child
                        && queueItem.RelationshipType == foreignKeyProperty.Key.PropertyType))
                {
                    // Reuse matches by type only; with two loaded objects of one type, the first
                    // loaded is used.
                    var loadedItem = loadedItems.FirstOrDefault(x => x.Type == foreignKeyProperty.Key.PropertyType);

                    if (loadedItem != null)
                    {
                        foreignKeyProperty.Key.SetValue(queueItem.Value, loadedItem.Value, null);
                        continue;
                    }
                }

                var loadItem = new LoadItem
                {
                    Type = foreignKeyProperty.Key.PropertyType,
                    Relationship = foreignKeyProperty.Value,
                    RelationshipType = queueItem.Type,
                    RelationshipValue = queueItem.Value,
                    RelationshipPrimaryKey = queueItem.PrimaryKey,
                    Property = foreignKeyProperty.Key
                };
                loadQueue.Enqueue(loadItem);
            }
        }

        /// <summary>
        /// Loads the parent field.
        /// </summary>
        /// <param name="loadQueue">The load queue.</param>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="loadedItems">The loaded items.</param>
        private void LoadParentFields(Queue<LoadItem> loadQueue, LoadItem queueItem, IEnumerable<LoadItem> loadedItems)
        {
            foreach (var foreignKeyField in GetTypeForeignKeyFields(queueItem.Type))
            {
                // For fields, reuse only applies to the root object's parents.
                if (!queueItem.Relationship.HasValue && foreignKeyField.Value == Relationship.Parent)
                {
                    var field = foreignKeyField;
                    var loadedItem = loadedItems.FirstOrDefault(x => x.Type == field.Key.FieldType);

                    if (loadedItem != null)
                    {
                        foreignKeyField.Key.SetValue(queueItem.Value, loadedItem.Value);
                        continue;
                    }
                }

                loadQueue.Enqueue(new LoadItem { Type = foreignKeyField.Key.FieldType, Relationship = foreignKeyField.Value, RelationshipType = queueItem.Type, RelationshipValue = queueItem.Value, RelationshipPrimaryKey = queueItem.PrimaryKey, Field = foreignKeyField.Key });
            }
        }

        /// <summary>
        /// Loads the child.
        /// </summary>
        /// <param name="loadQueue">The load queue.</param>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="childIndex">Index of the child.</param>
        private bool LoadChild(Queue<LoadItem> loadQueue, LoadItem queueItem, int childIndex)
        {
            var childType = queueItem.Type;

            if (queueItem.Type.IsArray)
            {
                childType = queueItem.Type.GetElementType();
            }
            else if (IsIList(queueItem.Type))
            {
                // A non-generic list falls back to object, which has no table id, so nothing is
                // loaded.
                childType = queueItem.Type.IsGenericType ? queueItem.Type.GetGenericArguments()[0] : typeof(object);
            }

            if (!_tablesId.ContainsKey(childType))
            {
                return false;
            }

            // Relationship records are looked up from the owner's key and both table ids; the
            // owner's key comes from RelationshipPrimaryKey.
            var childForeignKeys = GetChildForeignKeys(_tablesId[queueItem.RelationshipType], _tablesId[childType],
                                               queueItem.RelationshipPrimaryKey);

            if (queueItem.Type.IsArray)
            {
                LoadArray(loadQueue, queueItem, childType, childForeignKeys);
                return false;
            }

            if (IsIList(queueItem.Type))
            {
                LoadList(loadQueue, queueItem, childType, childForeignKeys);
                return false;
            }


            // With no links the single-valued child property keeps whatever the record held.
            if (childForeignKeys.Count == 0)
            {
                return false;
            }

            // childIndex must be below the number of links, since it is used as a list index.
            var value = ReadRecord(childForeignKeys[childIndex].ChildOffset, childType, childForeignKeys[childIndex].ChildPrimaryKeyValue);
            queueItem.Value = value;
            queueItem.PrimaryKey = childForeignKeys[childIndex].ChildPrimaryKeyValue;
            return true;
        }

        /// <summary>
        /// Loads the list.
        /// </summary>
        /// <param name="loadQueue">The load queue.</param>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="childType">Type of the child.</param>
        /// <param name="childForeignKeys">The child foreign keys.</param>
        private void LoadList(Queue<LoadItem> loadQueue, LoadItem queueItem, Type childType,
            List<ForeignKey> childForeignKeys)
        {
            var listType = typeof(List<>).MakeGenericType(childType);

            var childList = (IList)Activator.CreateInstance(listType);

            foreach (var childForeignKey in childForeignKeys)
            {
                var value = ReadRecord(childForeignKey.ChildOffset, childType, childForeignKey.ChildPrimaryKeyValue);
                childList.Add(value);
                // Each child is queued with its own key so its parents and children are loaded in
                // turn.
                var primaryKeyValue = Convert.ToInt64(GetPrimaryKeyProperty(childType).GetValue(value, null));
                loadQueue.Enqueue(new LoadItem { Value = value, Type = childType, PrimaryKey = primaryKeyValue });
            }

            if (queueItem.Field != null)
            {
                queueItem.Field.SetValue(queueItem.RelationshipValue, childList);
            }
            else if (queueItem.Property != null)
            {
                queueItem.Property.SetValue(queueItem.RelationshipValue, childList, null);
            }
        }

        /// <summary>
        /// Loads the array.
        /// </summary>
        /// <param name="loadQueue">The load queue.</param>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="childType">Type of the child.</param>
        /// <param name="childForeignKeys">The child foreign keys.</param>
        private void LoadArray(Queue<LoadItem> loadQueue, LoadItem queueItem, Type childType,
            List<ForeignKey> childForeignKeys)
        {
            var childArray = Array.CreateInstance(childType, childForeignKeys.Count);

            for (var i = 0; i < childForeignKeys.Count; i++)
            {
                var value = ReadRecord(childForeignKeys[i].ChildOffset, childType, childForeignKeys[i].ChildPrimaryKeyValue);
                childArray.SetValue(value, i);
                // A child that failed to deserialize is null here, so reading its primary key
                // throws.
                var primaryKeyValue = Convert.ToInt64(GetPrimaryKeyProperty(childType).GetValue(value, null));
                loadQueue.Enqueue(new LoadItem { Value = value, Type = childType, PrimaryKey = primaryKeyValue });
            }

            if (queueItem.Field != null)
            {
                queueItem.Field.SetValue(queueItem.RelationshipValue, childArray);
            }
            else if (queueItem.Property != null)
            {
                queueItem.Property.SetValue(queueItem.RelationshipValue, childArray, null);
            }
        }

        /// <summary>
        /// Reads a record at the offset, using the cache when possible.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="type">The type.</param>
        /// <param name="primaryKey">The primary key.</param>
        private object ReadRecord(long offset, Type type, long primaryKey)
        {
            // A cache hit is a fresh deserialization of stored bytes, so callers never share one
            // instance.
            var valueFromCache = ReadRecordFromCache(type, primaryKey);
            if (valueFromCache != null)
            {
                return valueFromCache;
            }

            _dataFileStream.Seek(offset, SeekOrigin.Begin);

            var data = ReadRecordFromDatabase(_dataFileStream);
            object o;
            try
            {
                o = _serializer.Deserialize(data, type);
                IBaseItem loadItem = new LoadItem
                                         {
                                             Bytes = data,
                                             Type = type,
                                             PrimaryKey = primaryKey
                                         };
                SaveToCache(loadItem);
            }
            catch (TortaliaSoftware.Serialization.BytesCorruptedException)
            {
                //Handle bytes corrupted available starting in NinjaDbPro 2.24.0
                o = null;
            }

            return o;
        }

        /// <summary>
        /// Builds the key for the cache system.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="primaryKey">The primary key.</param>
        private string BuildKey(Type type, long primaryKey)
        {
            // The key joins the type's full name and the primary key: Customer with key 5 gives
            // "Namespace.Customer~5".
            return string.Format("{0}~{1}", type.FullName, primaryKey);
        }

        /// <summary>
        /// Loads a record from cache by the key name
        /// </summary>
        /// <param name="type">The Type.</param>
        /// <param name="primaryKey">The primary key.</param>
        private object ReadRecordFromCache(Type type, long primaryKey)
        {
            string key = BuildKey(type, primaryKey);
            var data = _simpleCache.Load(key);

            if (data == null)
                return null;

            return _serializer.Deserialize(data, type);
        }

        /// <summary>
        /// Loads the parent.
        /// </summary>
        /// <param name="queueItem">The queue item.</param>
        /// <param name="parentIndex">Index of the parent.</param>
        private bool LoadParent(LoadItem queueItem, int parentIndex)
        {
            var parentForeignKey = GetParentForeignKey(_tablesId[queueItem.Type],
                _tablesId[queueItem.RelationshipType], queueItem.RelationshipPrimaryKey, parentIndex);

            if (parentForeignKey == null)
            {
                return false;
            }

            var value = ReadRecord(parentForeignKey.ParentOffset, queueItem.Type, parentForeignKey.ParentPrimaryKeyValue);
            queueItem.Value = value;
            queueItem.PrimaryKey = parentForeignKey.ParentPrimaryKeyValue;
            return true;
        }
		
        /// <summary>
        /// Check the possible database corruption.
        /// Scans all PKs, and tracks if a data record was written to disk.
        /// Corruption can happen if database was not closed normally.
        /// </summary>
        private void CheckDatabaseCorruption()
        {
            // Keys are scanned from the highest data offset down, because an unclean shutdown can
            // only leave the last-written records incomplete.
            var primaryKeysToScan = KeysCache.GetPrimaryKeys().OrderByDescending(o => o.Offset);

            foreach (var primaryKey in primaryKeysToScan)
            {
                var type = GetTypeForTableId(primaryKey.TableId);
                if (type == null)
                {
                    AddPrimaryKeyToDelete(primaryKey.TableId, primaryKey.Value);
                    continue;
                }

                // A record needs at least its format byte and 4-byte length before its length can
                // be read.
                var minLength = primaryKey.Offset + 1 + 4; // RecordType + FormatMask + data length bytes
                if (minLength > _dataFileStream.Length)
                {
                    AddPrimaryKeyToDelete(primaryKey.TableId, primaryKey.Value);
                    continue;
                }

                _dataFileStream.Seek(primaryKey.Offset, SeekOrigin.Begin);
                var recordLength = ReadDataRecordLength(_dataFileStream);

                // A record whose stated length runs past the end of the file was cut short and is
                // queued for deletion.
                if (primaryKey.Offset + recordLength > _dataFileStream.Length)
                {
                    AddPrimaryKeyToDelete(primaryKey.TableId, primaryKey.Value);
                    continue;
                }

                //First primary key with valid offset - there are no corruptions anymore.
                //So we can end scanning.
                break;
            }
        }

        /// <summary>
        /// Adds primary key to delete.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <param name="primaryKeyValue">The primary key value.</param>
        private void AddPrimaryKeyToDelete(int tableId, long primaryKeyValue)
        {
            if (_primaryKeysToDelete.ContainsKey(tableId))
            {
                // The same key can be queued twice; the list does not deduplicate.
                _primaryKeysToDelete[tableId].Add(primaryKeyValue);
            }
            else
            {
                _primaryKeysToDelete.Add(tableId, new List<long> { primaryKeyValue });
            }
        }

        /// <summary>
        /// Copies properties and fields specified in the list to the target list
        /// </summary>
        /// <param name="source">The source to read from</param>
        /// <param name="target">The target to copy to</param>
        /// <param name="type">The type of record to compare (This must match both the source and target)</param>
        /// <param name="propertiesAndFields">List of properties and fields in the format of Type.PropertyName or Type.FieldName</param>
        private void CopyPropertiesAndFields(object source, object target, Type type, List<string> propertiesAndFields)
        {
            //If either object is null then just return
            if (source == null || target == null)
                return;

            //If the source and target types do not match the type specified then we have a problem so just return
            if ((source.GetType() != type) && (target.GetType() != type))
                return;

            //Make an array of strings (type, fieldOrPropertyName) for use when we need to check the type
            List<string[]> arrayParams = new List<string[]>();

            foreach (var item in propertiesAndFields)
            {
                string[] array = item.Split('.');

                // Entries without exactly one dot are ignored, so "Customer.Address.City" matches
                // nothing.
                if(array.Length == 2)
                    arrayParams.Add(array);
            }

            //Copy the properties
            foreach (var property in GetTypeProperties(type))
            {
                //See if the current property is in the list of properties we want to take
                string[] current = arrayParams.Where(x => x[1] == property.Name).FirstOrDefault();

                //If so copy either the property directly or recurse into it.  List<t> and Arrays require special handling
                if (current != null)
                {
                    //9/12/2011 bugfix - make sure the type is the same as what is expected for the property being copied
                    if (current[0] == type.Name)
                    {
                        //Get the VALUE from the source original object
                        var newValue = property.GetValue(source, null);

                        //determine how to handle the property.  LIST and ARRAYS also are not defined in the list of properties from the TableSchema so they require special handling
                        if (typeof(System.Collections.IList).IsAssignableFrom(property.PropertyType))
                        {
                            // Lists are copied element by element into the target's existing list,
                            // never replaced; with mismatched counts nothing is copied.
                            CopyListPropertiesAndFields(newValue as System.Collections.IList, property.GetValue(target, null) as System.Collections.IList, property.PropertyType, propertiesAndFields);
                        }
                        else if (_tablesId.Keys.Contains(property.PropertyType))
                        {
                            //Get the VALUE from the target object
                            var existingValue = property.GetValue(target, null);

                            //If a value does not already exist we have do actually instantiate the new object
                            if (existingValue == null)
                            {
                                // A null table-typed member on the target is created first so
                                // nested members have somewhere to go.
                                existingValue = Activator.CreateInstance(property.PropertyType);
                                property.SetValue(target, existingValue, null);
                            }

                            CopyPropertiesAndFields(newValue, existingValue, property.PropertyType, propertiesAndFields);
                        }
                        else
                        {
                            property.SetValue(target, newValue, null);
                        }
                    }
                }
            }

            //Now copy the fields
            foreach (var field in GetTypeFields(type))
            {
                //See if the current field is in the list of fields we want to take
                string[] current = arrayParams.Where(x => x[1] == field.Name).FirstOrDefault();

                //If so copy either the field directly or recurse into it
                if (current != null)
                {
                    //9/12/2011 bugfix - make sure the type is the same as what is expected for the field being copied
                    if (current[0] == type.Name)
                    {
                        //Get the VALUE from the source
                        var newValue = field.GetValue(source);

                        // Fields have no list branch, so a list field is assigned directly and
                        // shares the source's list.
                        if (_tablesId.Keys.Contains(field.FieldType))
                        {
                            //Get the VALUE from the target
                            var existingValue = field.GetValue(target);

                            //If a value does not already exist we have do actually instantiate the new object
                            if (existingValue == null)
                            {
                                existingValue = Activator.CreateInstance(field.FieldType);
                                field.SetValue(target, existingValue);
                            }

                            CopyPropertiesAndFields(newValue, existingValue, field.FieldType, propertiesAndFields);
                        }
                        else
                        {
                            field.SetValue(target, newValue);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Handles copying properties and fields from a list of objects
        /// </summary>
        /// <param name="sourceList">Origin of the data</param>
        /// <param name="targetList">Data will be copied to the target list</param>
        /// <param name="listType">Type of list to determine the actual type each List<> or [] represents</param>
        /// <param name="propertiesAndFields">List of properties and fields in the format of Type.PropertyName or Type.FieldName</param>
        private void CopyListPropertiesAndFields(System.Collections.IList sourceList, System.Collections.IList targetList, Type listType, List<string> propertiesAndFields)
        {
            //Now validate the state
            if (sourceList == null || targetList == null)
                return;
            
            //Count has to be equal
            if(sourceList.Count != targetList.Count)
                return;

            //Determine the list type so we can traverse up 1 level
            Type type = (listType.IsGenericType ? listType.GetGenericArguments()[0] : listType.GetElementType());

            //Don't go any further unless the type of this list is in the TableID, there is no where else to go
            if(!_tablesId.Keys.Contains(type))
                return;
            
            //Copy the list of objects individually, this could be a lot of recursive calls please be warned!
            for (int i = 0; i < sourceList.Count; i++)
            {
                // Elements are paired by position, so lists in a different order copy onto the
                // wrong targets.
                object sourceChild = sourceList[i];

                object targetChild = targetList[i];

                CopyPropertiesAndFields(sourceChild, targetChild, type, propertiesAndFields);
            }


        }
        #endregion

        /// <summary>
        /// Gets the table id for a type
        /// </summary>
        /// <param name="type">The type to lookup.</param>
        internal int GetTableId(Type type)
        {
            if (_tablesId.ContainsKey(type))
            {
                return _tablesId[type];
            }

            // -1 means the type is not registered; no real table id is below 1.
            return -1;
        }

        #region "Static & Thread Safe"

        #region "Reflection Cache"

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Field Info List
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> _typeFields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>
        /// Get all Fields from a Type
        /// </summary>
        /// <param name="type">The type to examine.</param>
        /// <returns></returns>
        internal static IEnumerable<FieldInfo> GetTypeFields(Type type)
        {
            lock (_typeFields)
            {
                if (_typeFields.ContainsKey(type))
                {
                    return _typeFields[type];
                }

                // Only public instance fields; SetField does not filter GetFields, which already
                // returns writable and readonly fields alike.
                IEnumerable<FieldInfo> fieldInfos = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy | BindingFlags.SetField);

                //Filter ignore columns
                fieldInfos = fieldInfos.Where(f => f.GetCustomAttributes(typeof (IgnoreColumnAttribute), false).Count() == 0);

                var list = fieldInfos.ToList();

                _typeFields.Add(type, list);

                return list;
            }
        }
        #endregion

        #region "Property Cache"
        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Property Info List
        /// </summary>
        private static readonly Dictionary<Type, List<PropertyInfo>> _typeProperties = new Dictionary<Type, List<PropertyInfo>>();

        /// <summary>
        /// Get all Properties from a Type
        /// </summary>
        /// <param name="type">The type to examine.</param>
        /// <returns></returns>
        internal static List<PropertyInfo> GetTypeProperties(Type type)
        {
            lock (_typeProperties)
            {
                if (_typeProperties.ContainsKey(type))
                {
                    return _typeProperties[type];
                }

                IEnumerable<PropertyInfo> propertyInfos =
                    type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

                //Filter ignore columns and write only properties
                propertyInfos = propertyInfos.Where(p => p.GetCustomAttributes(typeof (IgnoreColumnAttribute), false).Count() == 0 &&
                                                          p.GetSetMethod() != null);

                var list = propertyInfos.ToList();

                _typeProperties.Add(type,list);

                return list;
            }
        }
        #endregion

        #region "ForeignKey Cache"
        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Foreign Key field info dictionary
        /// </summary>
        private static readonly Dictionary<Type, List<KeyValuePair<FieldInfo, Relationship>>> _typeForeignKeyFields = new Dictionary<Type, List<KeyValuePair<FieldInfo, Relationship>>>();

        /// <summary>
        /// Gets the foreign key fields.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static IEnumerable<KeyValuePair<FieldInfo, Relationship>> GetTypeForeignKeyFields(Type type)
        {
            lock (_typeForeignKeyFields)
            {
                if (_typeForeignKeyFields.ContainsKey(type))
                {
                    return _typeForeignKeyFields[type];
                }

                var relationships = new List<KeyValuePair<FieldInfo, Relationship>>();

                foreach (var field in GetTypeFields(type))
                {
                    var foreignKeyAttributes = field.GetCustomAttributes(typeof (ForeignKeyAttribute), false) as ForeignKeyAttribute[];

                    if (foreignKeyAttributes != null && foreignKeyAttributes.Length > 0)
                    {
                        // Only the first ForeignKey attribute on a member is used.
                        relationships.Add(new KeyValuePair<FieldInfo, Relationship>(field, foreignKeyAttributes[0].Relationship));
                    }
                }

                _typeForeignKeyFields.Add(type, relationships);

                return relationships;
            }
        }

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Foreign Key property info dictionary
        /// </summary>
        private static readonly Dictionary<Type, List<KeyValuePair<PropertyInfo, Relationship>>> _typeForeignKeyProperties = new Dictionary<Type, List<KeyValuePair<PropertyInfo, Relationship>>>();

        /// <summary>
        /// Gets the foreign key properties.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static IEnumerable<KeyValuePair<PropertyInfo, Relationship>> GetTypeForeignKeyProperties(Type type)
        {
            lock (_typeForeignKeyProperties)
            {
                if (_typeForeignKeyProperties.ContainsKey(type))
                {
                    return _typeForeignKeyProperties[type];
                }

                var relationships = new List<KeyValuePair<PropertyInfo, Relationship>>();

                foreach (var property in GetTypeProperties(type))
                {
                    var foreignKeyAttributes = 
                        property.GetCustomAttributes(typeof(ForeignKeyAttribute), false) as ForeignKeyAttribute[];

                    if (foreignKeyAttributes != null && foreignKeyAttributes.Length > 0)
                    {
                        relationships.Add(new KeyValuePair<PropertyInfo, Relationship>(property, 
                            foreignKeyAttributes[0].Relationship));
                    }
                }

                _typeForeignKeyProperties.Add(type, relationships);

                return relationships;
            }
        }
        #endregion

        #region "Primary Key Cache"

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Primary Key Property Info
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _primaryKeyProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Gets the primary key property.
        /// </summary>
        /// <param name="type">The type to examine.</param>
        /// <exception cref="NinjaDbProException">
        /// </exception>
        internal static PropertyInfo GetPrimaryKeyProperty(Type type)
        {
            // The whole lookup runs under one lock because the helper methods below add to the
            // dictionary without locking.
            lock (_primaryKeyProperties)
            {
                //Found it already
                if (_primaryKeyProperties.ContainsKey(type))
                {
                    return _primaryKeyProperties[type];
                }

                //Look for attribute
                if (GetPrimaryKeyAttribute(type))
                {
                    return _primaryKeyProperties[type];
                }

                //Look by naming convention
                if (GetPrimaryKeyByName(type))
                {
                    return _primaryKeyProperties[type];
                }
            }

            // The throw is outside the lock, so a type with no key is looked up again on every
            // call.
            throw new NinjaDbProException("Cannot find primary key for type {0}.", type.Name);
        }

        /// <summary>
        /// Gets the primary key attribute.
        /// </summary>
        /// <param name="type">The type.</param>
        private static bool GetPrimaryKeyAttribute(Type type)
        {
            foreach (var property in GetTypeProperties(type))
            {
                if (property.GetCustomAttributes(typeof (PrimaryKeyAttribute), false).Length > 0)
                {
                    //We will just take the first Primary Key found
                    _primaryKeyProperties.Add(type, property);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the primary key by name ("ID", "Id", "(type)ID", "(type)Id")
        /// </summary>
        /// <param name="type">The type.</param>
        private static bool GetPrimaryKeyByName(Type type)
        {
            foreach (var property in GetTypeProperties(type))
            {
                // Names are matched case-sensitively: "Id", "ID", "CustomerId" and "CustomerID"
                // count, "id" does not.
                if ((property.Name == "ID" || property.Name == "Id" || property.Name == type.Name + "ID" || property.Name == type.Name + "Id"))
                {
                    //Most common primary key types
                    if (property.PropertyType == typeof(int) || property.PropertyType == typeof(long))
                    {
                        _primaryKeyProperties.Add(type, property);
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        #region "Create Date Cache"
        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Create Date Property Info
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _createDateProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Gets the create date property if it exists.
        /// </summary>
        /// <param name="type">The type.</param>
        private static PropertyInfo GetCreateDateProperty(Type type)
        {
            lock (_createDateProperties)
            {
                if (_createDateProperties.ContainsKey(type))
                {
                    return _createDateProperties[type];
                }

                foreach (var property in GetTypeProperties(type))
                {
                    // DisableAuto turns off automatic stamping even when the name and type match.
                    if (property.Name == "CreateDate" && property.GetCustomAttributes(typeof(DisableAutoAttribute), true).Length == 0)
                    {
                        if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                        {
                            _createDateProperties.Add(type, property);
                            return property;
                        }
                    }
                }
                // A null result is cached, so a type without the property is not searched again.
                _createDateProperties.Add(type,null);
                return null;
            }
        }
        #endregion

        #region "Update Date Cache"

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Update Date Property Info
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _updateDateProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Gets the update date property if it exists.
        /// </summary>
        /// <param name="type">The type.</param>
        private static PropertyInfo GetUpdateDateProperty(Type type)
        {
            lock (_updateDateProperties)
            {
                if (_updateDateProperties.ContainsKey(type))
                {
                    return _updateDateProperties[type];
                }

                foreach (var property in GetTypeProperties(type))
                {
                    if (property.Name == "UpdateDate" && property.GetCustomAttributes(typeof(DisableAutoAttribute), true).Length == 0)
                    {
                        if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                        {
                            _updateDateProperties.Add(type, property);
                            return property;
                        }
                    }
                }
                _updateDateProperties.Add(type, null);
                return null;
            }
        }
        #endregion

        #region "IsDeleted Cache"

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=IsDeleted Property Info
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _isDeletedProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Gets the IsDeleted property if it exists.
        /// </summary>
        /// <param name="type">The type.</param>
        private static PropertyInfo GetIsDeletedProperty(Type type)
        {
            lock (_isDeletedProperties)
            {
                if (_isDeletedProperties.ContainsKey(type))
                {
                    return _isDeletedProperties[type];
                }

                foreach (var property in GetTypeProperties(type))
                {
                    if (property.Name == "IsDeleted" && property.GetCustomAttributes(typeof(DisableAutoAttribute), true).Length == 0)
                    {
                        if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                        {
                            _isDeletedProperties.Add(type, property);
                            return property;
                        }
                    }
                }
                _isDeletedProperties.Add(type, null);
                return null;
            }
        }
        #endregion

        #region "IsDirty Cache"
        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=IsDirty Property Info
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> _isDirtyProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Gets the IsDirty property if it exists.
        /// </summary>
        /// <param name="type">The type.</param>
        private static PropertyInfo GetIsDirtyProperty(Type type)
        {
            lock (_isDirtyProperties)
            {
                if (_isDirtyProperties.ContainsKey(type))
                {
                    return _isDirtyProperties[type];
                }

                foreach (var property in GetTypeProperties(type))
                {
                    if (property.Name == "IsDirty" && property.GetCustomAttributes(typeof(DisableAutoAttribute), true).Length == 0)
                    {
                        if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                        {
                            _isDirtyProperties.Add(type, property);
                            return property;
                        }
                    }
                }
                _isDirtyProperties.Add(type, null);
                return null;
            }
        }
        #endregion

        #endregion

        #region "Save"

        /// <summary>
        /// Gets the next data primary key value.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private long GetNextPrimaryKeyValue(Type type)
        {
            //We found the next available primary key just return it.
            if (_maxIds.ContainsKey(type))
            {
                // After the first lookup, keys are counted in memory; Truncate removes the counter
                // so it restarts from stored keys.
                _maxIds[type] +=1;
                return _maxIds[type];
            }

            //Not in cache so look for tableId
            if (_tablesId.ContainsKey(type))
            {
                var primaryKeyValues = KeysCache.GetPrimaryKeysValues(_tablesId[type]);

                // The next key is the highest stored plus one: with keys 1, 4 and 7 the next is 8.
                // Gaps from deletes are never reused.
                var nextPrimaryKeyValue = primaryKeyValues.Count == 0?1:primaryKeyValues.Max() + 1;

                _maxIds.Add(type, nextPrimaryKeyValue);

                return nextPrimaryKeyValue;
            }

            //This is the first 
            RegisterTable(type);

            _maxIds.Add(type, 1);
            return 1;
        }

        /// <summary>
        /// Registers the table type.  If the table type has been processed before no action is taken
        /// </summary>
        /// <param name="type">The type.</param>
        private void RegisterTable(Type type)
        {
            if (_tablesId.ContainsKey(type))
            {
                return;
            }

            // New table ids are one above the current maximum: with ids 1, 2 and 5 the new one is
            // 6. Ids freed by Truncate can be given out again.
            var maxId = 0;
            foreach (var tableId in _tablesId.Values)
            {
                if (tableId > maxId)
                {
                    maxId = tableId;
                }
            }

            _tablesId.Add(type, (maxId + 1));
            // Adding a table changes the length of the tables-definition section, so the whole
            // index is rewritten.
            ForceUpdateIndexFile(false);
        }

        /// <summary>
        /// Encrypts the data if necessary and then compress the data if necessary
        /// </summary>
        /// <param name="data">The data to encrypt and compress.  There is no padding on this method.</param>
        private byte[] EncryptAndCompress(byte[] data)
        {
            // Encryption runs before compression and ReadRecordFromDatabase undoes them in
            // reverse; changing either order breaks reading.
            if (DataFormat == EncodingFormat.Encrypted || DataFormat == EncodingFormat.EncryptedAndCompressed)
            {
                if (String.IsNullOrEmpty(EncryptionPassword))
                {
                    throw new NinjaDbProException("Cannot encrypt data because EncryptionPassword is null or empty.");
                }
                
                _encryptor.Salt = EncryptionSalt;
                _encryptor.KeySize = EncryptionKeySize;
                _encryptor.BlockSize = EncryptionBlockSize;
                data = _encryptor.EncryptBytes(data, EncryptionPassword);
            }

            if (DataFormat == EncodingFormat.Compressed || DataFormat == EncodingFormat.EncryptedAndCompressed)
            {
                data = _compressor.CompressBytes(data);
            }

            return data;
        }

        /// <summary>
        /// Tries to rewrite the data record if it got smaller.
        /// Freed space can be used later.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The datalength of the record that was overwritten with smaller data.</param>
        /// <param name="isIndexRecord">If set to <c>true</c> this is a index record.</param>
        private void RewriteWithSmallerDataRecord(long offset, byte[] data, int dataLength, int oldDataLength, bool isIndexRecord)
        {
            _dataFileStream.Seek(offset, SeekOrigin.Begin);
            // The format byte is written with each record, so mixed formats can share one file.
            _dataFileStream.WriteByte((byte)DataFormat);
            WriteCustomData(_dataFileStream, data);

            // Example: a record of 100 bytes rewritten with 80 frees 20 bytes at offset + 80.
            if (dataLength < oldDataLength)
            {
                UnusedSpace spaceAfterRecord = null;

                if (isIndexRecord)
                {
                    // Index padding after a TableIndex record absorbs the freed bytes first, so
                    // the padding stays next to the record.
                    spaceAfterRecord = _unusedSpaces.Where(x => x.Offset == offset + oldDataLength && x.UnusedSpaceType == SpaceType.IndexPadding).SingleOrDefault();
                }

                if (spaceAfterRecord == null)
                {
                    spaceAfterRecord = _unusedSpaces.Where(x => x.Offset == offset + oldDataLength && x.UnusedSpaceType == SpaceType.Normal).SingleOrDefault();
                }

                if (spaceAfterRecord == null)
                {
                    //Log newly freed space as unused
                    _unusedSpaces.Add(new UnusedSpace
                                          {
                                              UnusedSpaceType = SpaceType.Normal,
                                              Offset = offset + dataLength,
                                              Length = oldDataLength - dataLength
                                          });
                }
                else
                {
                    //Update the existing space if it already exists
                    spaceAfterRecord.Offset -= (oldDataLength - dataLength);
                    spaceAfterRecord.Length += (oldDataLength - dataLength);
                }

                if (IsTransactionOpen)
                {
                    var spaceInTransactionCache = _unusedSpaces.Where(x => x.Offset == offset && 
                        x.UnusedSpaceType == SpaceType.FreeOnRollback).SingleOrDefault();

                    if (spaceInTransactionCache != null)
                    {
                        // The rollback space now covers only the shorter record.
                        spaceInTransactionCache.Length = dataLength;
                    }
                }
            }
        }

        /// <summary>
        /// Tries the rewrite with larger data record.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The old data length.</param>
        /// <param name="isIndexRecord">If set to true, then this is an index.</param>
        /// <param name="newOffset">The new offset.</param>
        /// <returns>True if the data was written successfully</returns>
        private bool TryRewriteWithLargerDataRecord(long offset, byte[] data, int dataLength, int oldDataLength, bool isIndexRecord, out long newOffset)
        {
            UnusedSpace transactionSpace = null;

            if (IsTransactionOpen)
            {
                transactionSpace = _unusedSpaces.Where(x => x.Offset == offset && 
                    x.UnusedSpaceType == SpaceType.FreeOnRollback).SingleOrDefault();
            }

            // Index records first try to grow into their own padding so they stay where they are.
            if (isIndexRecord && TryRewriteUsingIndexPadding(offset, data, dataLength, oldDataLength, transactionSpace, out newOffset))
            {
                return true;
            }

            var spaceBeforeRecord = _unusedSpaces.Where(
                x => x.Offset + x.Length == offset && x.UnusedSpaceType == SpaceType.Normal).SingleOrDefault();

            if (TryRewriteUsingSpaceBeforeRecord(spaceBeforeRecord, offset, data, 
                dataLength, oldDataLength, transactionSpace, out newOffset))
            {
                return true;
            }

            var spaceAfterRecord = _unusedSpaces.Where(
                x => x.Offset == offset + oldDataLength && x.UnusedSpaceType == SpaceType.Normal).SingleOrDefault();

            if (TryRewriteUsingSpaceAfterRecord(spaceAfterRecord, offset, data, 
                dataLength, oldDataLength, transactionSpace, out newOffset))
            {
                return true;
            }

            return TryRewriteUsingSpaceBeforeAndAfterRecord(spaceBeforeRecord, spaceAfterRecord, data,
                dataLength, oldDataLength, transactionSpace, out newOffset);
        }

        /// <summary>
        /// Tries the rewrite using index padding.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The DataLength of the record that was overwritten with larger data.</param>
        /// <param name="transactionSpace">The transaction space.</param>
        /// <param name="newOffset">The new offset.</param>
        private bool TryRewriteUsingIndexPadding(long offset, byte[] data, int dataLength, int oldDataLength,
                                                 UnusedSpace transactionSpace, out long newOffset)
        {
            newOffset = 0;

            //If there's padding after record and the length of data 
            //  allows adding data to padding - reuse it
            var spaceAfter = _unusedSpaces.Where(x => x.Offset == offset + oldDataLength && x.UnusedSpaceType == SpaceType.IndexPadding).SingleOrDefault();
            if (spaceAfter != null)
            {
                // Example: record 50 bytes, padding 100, new record 120: 100 + 50 >= 120 fits,
                // leaving 30 bytes of padding starting at offset + 120.
                if (spaceAfter.Length + oldDataLength >= dataLength)
                {
                    //Replace old data with new, 
                    //  if there is not enough free space - move to the end
                    newOffset = offset;
                    _dataFileStream.Seek(newOffset, SeekOrigin.Begin);

                    _dataFileStream.WriteByte((byte)DataFormat);
                    WriteCustomData(_dataFileStream, data);

                    if (spaceAfter.Length + oldDataLength == dataLength)
                    {
                        _unusedSpaces.Remove(spaceAfter);
                    }
                    else
                    {
                        spaceAfter.Offset = spaceAfter.Offset + dataLength - oldDataLength;
                        spaceAfter.Length = spaceAfter.Length - dataLength + oldDataLength;
                    }

                    if (transactionSpace != null)
                    {
                        transactionSpace.Offset = newOffset;
                        transactionSpace.Length = dataLength;
                    }

                    return true;
                }

                // Padding too small for the growth is handed back as normal space so the steps
                // below can use it.
                ConvertToNormalUnusedSpace(spaceAfter);
            }

            return false;
        }

        /// <summary>
        /// Tries the rewrite using space before record.
        /// </summary>
        /// <param name="spaceBeforeRecord">The space before record.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The DataLength of the record that was overwritten with larger data.</param>
        /// <param name="transactionSpace">The transaction space.</param>
        /// <param name="newOffset">The new offset.</param>
        private bool TryRewriteUsingSpaceBeforeRecord(UnusedSpace spaceBeforeRecord, long offset, byte[] data, int dataLength,
                                                      int oldDataLength, UnusedSpace transactionSpace, out long newOffset)
        {
            newOffset = 0;

            if (spaceBeforeRecord == null || 
                spaceBeforeRecord.Length + oldDataLength < dataLength)
            {
                return false;
            }

            //Replace old data with new, 
            //  if there is not enough free space - move to the end
            newOffset = offset - (dataLength - oldDataLength);
            _dataFileStream.Seek(newOffset, SeekOrigin.Begin);

            _dataFileStream.WriteByte((byte)DataFormat);
            WriteCustomData(_dataFileStream, data);

            //If free space is exactly what we need, we remove it from
            //unused spaces, else, we just shrink the space. 
            if (spaceBeforeRecord.Length + oldDataLength == dataLength)
            {
                _unusedSpaces.Remove(spaceBeforeRecord);
            }
            else
            {
                spaceBeforeRecord.Length -= dataLength - oldDataLength;
            }

            if (transactionSpace != null)
            {
                transactionSpace.Offset = newOffset;
                transactionSpace.Length = dataLength;
            }

            return true;
        }

        /// <summary>
        /// Tries the rewrite using space after record.
        /// </summary>
        /// <param name="spaceAfterRecord">The space after record.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The DataLength of the record that was overwritten with larger data.</param>
        /// <param name="transactionSpace">The transaction space.</param>
        /// <param name="newOffset">The new offset.</param>
        private bool TryRewriteUsingSpaceAfterRecord(UnusedSpace spaceAfterRecord, long offset, byte[] data, int dataLength,
                                                     int oldDataLength, UnusedSpace transactionSpace, out long newOffset)
        {
            newOffset = 0;

            if (spaceAfterRecord == null || spaceAfterRecord.Length + oldDataLength < dataLength)
            {
                return false;
            }

            //Replace old data with new and update offsets,
            newOffset = offset;
            _dataFileStream.Seek(newOffset, SeekOrigin.Begin);

            _dataFileStream.WriteByte((byte)DataFormat);
            WriteCustomData(_dataFileStream, data);

            if (spaceAfterRecord.Length + oldDataLength == dataLength)
            {
                _unusedSpaces.Remove(spaceAfterRecord);
            }
            else
            {
                spaceAfterRecord.Offset = spaceAfterRecord.Offset + dataLength - oldDataLength;
                spaceAfterRecord.Length = spaceAfterRecord.Length - dataLength + oldDataLength;
            }

            if (transactionSpace != null)
            {
                transactionSpace.Offset = newOffset;
                transactionSpace.Length = dataLength;
            }

            return true;
        }

        /// <summary>
        /// Tries the rewrite using space before and after record.
        /// </summary>
        /// <param name="spaceBeforeRecord">The space before record.</param>
        /// <param name="spaceAfterRecord">The space after record.</param>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="oldDataLength">The DataLength of the record that was overwritten with larger data.</param>
        /// <param name="transactionSpace">The transaction space.</param>
        /// <param name="newOffset">The new offset.</param>
        private bool TryRewriteUsingSpaceBeforeAndAfterRecord(UnusedSpace spaceBeforeRecord, UnusedSpace spaceAfterRecord,
                                                              byte[] data, int dataLength, int oldDataLength, UnusedSpace transactionSpace,
                                                              out long newOffset)
        {
            newOffset = 0;

            if (spaceBeforeRecord == null || 
                spaceAfterRecord == null ||
                spaceBeforeRecord.Length + spaceAfterRecord.Length + oldDataLength < dataLength)
            {
                return false;
            }

            //Replace old data with new and update offsets,
            newOffset = spaceBeforeRecord.Offset;
            _dataFileStream.Seek(newOffset, SeekOrigin.Begin);

            _dataFileStream.WriteByte((byte)DataFormat);
            WriteCustomData(_dataFileStream, data);

            _unusedSpaces.Remove(spaceBeforeRecord);

            if (spaceBeforeRecord.Length + spaceAfterRecord.Length + oldDataLength == dataLength)
            {
                _unusedSpaces.Remove(spaceAfterRecord);
            }
            else
            {
                // The remaining space moves by the growth minus the space before taken back.
                spaceAfterRecord.Offset = spaceAfterRecord.Offset + dataLength - oldDataLength - spaceBeforeRecord.Length;
                spaceAfterRecord.Length = spaceAfterRecord.Length - dataLength + 
                    oldDataLength + spaceBeforeRecord.Length;
            }

            if (transactionSpace != null)
            {
                transactionSpace.Offset = newOffset;
                transactionSpace.Length = dataLength;
            }

            return true;
        }

        /// <summary>
        /// Writes the new data record at the end of the file or after unused space.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="dataLength">Length of the data.</param>
        /// <param name="isIndexRecord">If set to true, then this is an index.</param>
        private long WriteNewDataRecord(byte[] data, int dataLength, bool isIndexRecord)
        {
            long newOffset;

            // Index records reserve their padding in the size looked up, so the reused space must
            // fit both.
            if (isIndexRecord)
            {
                dataLength += IndexPadding;
            }

            // Min picks the smallest fitting space only if UnusedSpace can be compared, otherwise
            // it throws.
            var space = _unusedSpaces.Count == 0 ? null : _unusedSpaces.Where(x => x.Length >= dataLength 
                                                                                && x.UnusedSpaceType == SpaceType.Normal).Min();

            if (space == null)
            {
                //No free space, write to the end
                newOffset = _dataFileStream.Length == _dataFileStream.Position ? _dataFileStream.Position : _dataFileStream.Seek(0, SeekOrigin.End);
            }
            else
            {
                newOffset = _dataFileStream.Seek(space.Offset, SeekOrigin.Begin);

                if (space.Length == dataLength)
                {
                    //Record matches space size exactly
                    _unusedSpaces.Remove(space);
                }
                else
                {
                    //Record smaller than space size
                    space.Offset += dataLength;
                    space.Length -= dataLength;
                }
            }

            // A deleted record may have stood here; its cached length is not this record's.
            _dataRecordLengthsCache.Remove(newOffset);
            _dataFileStream.WriteByte((byte)DataFormat);
            WriteCustomData(_dataFileStream, data);

            if (IsTransactionOpen)
            {
                // A space written during the transaction is marked FreeOnRollback so rollback can
                // give it back. Its length includes any index padding.
                _unusedSpaces.Add(new UnusedSpace
                                         {
                                             UnusedSpaceType = SpaceType.FreeOnRollback, 
                                             Offset = newOffset, 
                                             Length = dataLength
                                         });
            }

            if (isIndexRecord && IndexPadding > 0)
            {
                // The zero padding follows the record; its space entry starts at newOffset +
                // dataLength - IndexPadding because dataLength already counts the padding.
                WritePadding(_dataFileStream, IndexPadding);

                _unusedSpaces.Add(new UnusedSpace
                {
                    UnusedSpaceType = SpaceType.IndexPadding,
                    Offset = newOffset + dataLength - IndexPadding,
                    Length = IndexPadding
                });
            }

            return newOffset;
        }

        /// <summary>
        /// Stores data and returns the all important offset to disk
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="isNewRecord">If set to <c>true</c> a new record is created.</param>
        /// <param name="isIndexRecord">If set to true, the data to write is an index record.</param>
        /// <returns></returns>
        private long WriteDataRecord(byte[] data, bool isNewRecord, bool isIndexRecord)
        {
            // The length used for placement is that of the encoded bytes actually stored, not the
            // serialized object.
            data = EncryptAndCompress(data);
            var dataLength = CalculateDataRecordLength(data);

            if (!isNewRecord)
            {
                //Update of existing data
                var updateOffset = _dataFileStream.Position;
                var oldDataLength = GetDataRecordLength(updateOffset);

                //Clear the cache of the old size.
                if (_dataRecordLengthsCache.ContainsKey(updateOffset))
                {
                    _dataRecordLengthsCache.Remove(updateOffset);
                }

                //If records were deleted in previous transaction, and this record was saved earlier in transaction,
                //it means the record was shifted to the end of file, and previous offset can be reused.
                if (!IsTransactionOpen || FindInTransactionCache(updateOffset))
                {
                    //Smaller - just rewrite at same offset and keep track of free space
                    if (dataLength <= oldDataLength)
                    {
                        RewriteWithSmallerDataRecord(updateOffset, data, dataLength, oldDataLength, isIndexRecord);
                        return updateOffset;
                    }
                    
                    //Larger - rewrite and move if need
                    long newOffset;
                    if (TryRewriteWithLargerDataRecord(updateOffset, data, dataLength, oldDataLength, isIndexRecord,
                                    out newOffset))
                    {
                        _dataRecordLengthsCache.Remove(newOffset);
                        return newOffset;
                    }
                }
            }

            //New or updated record doesn't fit in free space or adjacent spaces - write at the end or in unused space;
            return WriteNewDataRecord(data, dataLength, isIndexRecord);
        }

        /// <summary>
        /// Reads a data record at the current position, decompressing and decrypting it as necessary.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        private byte[] ReadRecordFromDatabase(IStorageStream fileStream)
        {
            var dataFormat = (EncodingFormat)fileStream.ReadByte();
            // The format byte of the record is used, not the current DataFormat, so records
            // written under another setting still decode.
            var data = ReadCustomData(fileStream);

            if (dataFormat == EncodingFormat.Compressed || dataFormat == EncodingFormat.EncryptedAndCompressed)
            {
                data = _compressor.DecompressBytes(data);
            }

            if (dataFormat == EncodingFormat.Encrypted || dataFormat == EncodingFormat.EncryptedAndCompressed)
            {
                _encryptor.Salt = EncryptionSalt;
                _encryptor.KeySize = EncryptionKeySize;
                _encryptor.BlockSize = EncryptionBlockSize;
                // The current password and salt are always used; records encrypted under other
                // values cannot be decoded.
                data = _encryptor.DecryptBytes(data, EncryptionPassword);
            }

            return data;
        }

        /// <summary>
        /// Gets the length of the data record or uses a cached value if it has already been calulcated
        /// </summary>
        /// <param name="offset">The offset of the record to calculate.</param>
        private int GetDataRecordLength(long offset)
        {
            if (_dataRecordLengthsCache.ContainsKey(offset))
            {
                return _dataRecordLengthsCache[offset];
            }

            _dataFileStream.Seek(offset, SeekOrigin.Begin);

            var value = ReadDataRecordLength(_dataFileStream);
            // The length is cached by offset; WriteDataRecord and UpdateDataFile remove stale
            // entries when records move or are written where another stood.
            _dataRecordLengthsCache.Add(offset, value);
            return value;
        }

        /// <summary>
        /// Reads the length of the a data record at the current position
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        private int ReadDataRecordLength(IStorageStream fileStream)
        {
            fileStream.ReadByte(); //Skip record type
            // Format byte, 4-byte length and data: a stored length of 100 gives 105.
            return 1 + ReadCustomDataLength(fileStream); //plus 1 for fileStream.ReadByte
        }

        /// <summary>
        /// Calculates the length of the combined data record - 1 byte is for the DataFormat flag which controls if the data is encrypted/compressed
        /// </summary>
        /// <param name="data">The data.</param>
        private static int CalculateDataRecordLength(byte[] data)
        {
            // A 100-byte payload takes 1 + 4 + 100 = 105 bytes on disk.
            return 1 + CalculateCustomDataLength(data); //plus 1 for format flag
        }

        /// <summary>
        /// Determines whether the value needs to be saved.
        /// A value without an IsDirty property, with IsDirty true or null, or without a primary key is dirty.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private bool GetIsDirtyValue(object value)
        {
            var type = value.GetType();
            var isDirtyProperty = GetIsDirtyProperty(type);

            if (isDirtyProperty == null || (bool?)isDirtyProperty.GetValue(value, null) != false)
            {
                return true;
            }

            var primaryKeyProperty = GetPrimaryKeyProperty(type);
            var primaryKey = Convert.ToInt64(primaryKeyProperty.GetValue(value, null));
            // With IsDirty false, a record is still saved if it has no key yet.
            return primaryKey == 0;
        }

        /// <summary>
        /// Inserts or updates the item as necessary
        /// </summary>
        /// <param name="saveItem">The save item.</param>
        private void InsertOrUpdate(SaveItem saveItem)
        {
            var primaryKeyProperty = GetPrimaryKeyProperty(saveItem.Type);
            var isDirtyProperty = GetIsDirtyProperty(saveItem.Type);
            var primaryKey = Convert.ToInt64(primaryKeyProperty.GetValue(saveItem.Value, null));

            // A forced insert keeps the incoming key value, even 0, and skips the create and
            // update date stamps.
            if (ForceInsert)
            {
                RegisterTable(saveItem.Type);

                //Execute BeforeInsert trigger
                ExecuteTriggers(saveItem.Type, saveItem.Value, TriggerAction.BeforeInsert);

                if (isDirtyProperty != null)
                {
                    isDirtyProperty.SetValue(saveItem.Value, false, null);                    
                }
                Insert(saveItem, primaryKey);

                // A kept key above the counted one raises the counter, so later inserts skip it.
                if (_maxIds.ContainsKey(saveItem.Type) && _maxIds[saveItem.Type] < primaryKey)
                {
                    _maxIds[saveItem.Type] = primaryKey;
                }
            }
            else if (primaryKey == 0)
            {
                //Execute BeforeInsert trigger
                ExecuteTriggers(saveItem.Type, saveItem.Value, TriggerAction.BeforeInsert);

                //Is a create date present
                var createDateProperty = GetCreateDateProperty(saveItem.Type);

                if (createDateProperty != null)
                {
                    // Local time is stamped, not UTC.
                    createDateProperty.SetValue(saveItem.Value, DateTime.Now, null);
                }

                var updateDateProperty = GetUpdateDateProperty(saveItem.Type);

                if (updateDateProperty != null)
                {
                    updateDateProperty.SetValue(saveItem.Value, DateTime.Now, null);
                }

                // The key is assigned before Insert, so the object carries it when the record is
                // serialized.
                primaryKey = GetNextPrimaryKeyValue(saveItem.Type);

                if (primaryKeyProperty.PropertyType == typeof(int))
                {
                    // An int key gets the value narrowed by Convert.ToInt32, which throws once
                    // keys exceed int.MaxValue.
                    primaryKeyProperty.SetValue(saveItem.Value, Convert.ToInt32(primaryKey), null);
                }
                else
                {
                    primaryKeyProperty.SetValue(saveItem.Value, primaryKey, null);
                }

                if (isDirtyProperty != null)
                {
                    isDirtyProperty.SetValue(saveItem.Value, false, null);
                }

                Insert(saveItem, primaryKey);
            }
            else if (primaryKey > 0)
            {
                //Execute BeforeUpdate trigger
                ExecuteTriggers(saveItem.Type, saveItem.Value, TriggerAction.BeforeUpdate);

                var updateDateProperty = GetUpdateDateProperty(saveItem.Type);

                if (updateDateProperty != null)
                {
                    updateDateProperty.SetValue(saveItem.Value, DateTime.Now, null);
                }

                // With an IsDirty property set to false, an existing record is left unchanged,
                // although its UpdateDate was already set in memory above.
                bool isDirty = GetIsDirtyValue(saveItem.Value);

                if (isDirty)
                {
                    if (isDirtyProperty != null)
                    {
                        isDirtyProperty.SetValue(saveItem.Value, false, null);                        
                    }
                    Update(saveItem, primaryKey);
                }

                // IsNew false tells SaveTree that old links of this record may need removing.
                saveItem.IsNew = false;
            }
            else
            {
                throw new NinjaDbProException("Primary key should be positive or zero.");
            }

            saveItem.PrimaryKey = primaryKey;
            _exportSchemaLogic.RegisterType(saveItem.Type);
        }

        private void SaveToCache(IBaseItem item)
        {
            string key = BuildKey(item.Type, item.PrimaryKey);
            SimpleCacheItem simpleCacheItem = new SimpleCacheItem(item.Bytes);
            _simpleCache.Save(key, simpleCacheItem);
        }

        /// <summary>
        /// Insert the specified save item.
        /// </summary>
        /// <param name="saveItem">The save item.</param>
        /// <param name="primaryKey">The primary key.</param>
        private void Insert(SaveItem saveItem, long primaryKey)
        {
            // Custom indexes are updated before the data is written; a failed write can leave them
            // ahead of the data.
            _indexLogic.InsertObjectToIndexes(saveItem.Type, saveItem.Value, primaryKey);
            var data = _serializer.Serialize(saveItem.Value, saveItem.Type);
            var offset = WriteDataRecord(data, true, saveItem.Type == typeof(TableIndex));
            var tableId = _tablesId[saveItem.Type];
            // The key record is appended to the index right away, but only links wait until the
            // whole tree is saved.
            WritePrimaryKey(_indexFileStream, tableId, primaryKey, offset);
            saveItem.Bytes = data;
            saveItem.Offset = offset;
            saveItem.PrimaryKey = primaryKey;
            SaveToCache(saveItem);

            if (IsTransactionOpen)
            {
                // Records written during a transaction are tracked so later updates may rewrite
                // them in place.
                AddToTransactionCache(tableId, primaryKey, offset);
            }
            else
            {
                _indexLogic.SaveTableIndexIfDirty(tableId);
            }

            ExecuteTriggers(saveItem.Type, saveItem.Value, TriggerAction.AfterInsert);
        }

        /// <summary>
        /// Updates the specified save item.
        /// </summary>
        /// <param name="saveItem">The save item.</param>
        /// <param name="primaryKey">The primary key.</param>
        private void Update(SaveItem saveItem, long primaryKey)
        {
            int tableId;
            byte[] data;
            long offset;

            {
                if (!_tablesId.ContainsKey(saveItem.Type))
                {
                    throw new NinjaDbProException("Cannot find record of type {0} with primary key {1}.",
                                                    saveItem.Type.Name, primaryKey);
                }

                tableId = _tablesId[saveItem.Type];

                var indexOffset = KeysCache.GetPrimaryKeyDataOffset(tableId, primaryKey);
                if (indexOffset == null)
                {
                    throw new NinjaDbProException("Cannot find record of type {0} with primary key {1}.",
                                                    saveItem.Type.Name, primaryKey);
                }

                // As with inserts, custom indexes are updated before the data is rewritten.
                _indexLogic.UpdateObjectToIndexes(tableId, saveItem.Type, saveItem.Value, primaryKey);

                data = _serializer.Serialize(saveItem.Value, saveItem.Type);

                // WriteDataRecord reads the old location from the stream position, so this seek
                // must come right before it.
                _dataFileStream.Seek(indexOffset.Value, SeekOrigin.Begin);

                offset = WriteDataRecord(data, false, saveItem.Type == typeof(TableIndex));

                if (offset != indexOffset.Value)
                {
                    //If the offset of data of current record is shifted, it's new offset is
                    //saved to the list of new offsets
                    if (_newOffsets.ContainsKey(tableId))
                    {
                        if (_newOffsets[tableId].ContainsKey(primaryKey))
                        {
                            // Repeated moves in one session keep only the latest offset.
                            _newOffsets[tableId][primaryKey] = offset;
                        }
                        else
                        {
                            _newOffsets[tableId].Add(primaryKey, offset);
                        }
                    }
                    else
                    {
                        _newOffsets.Add(tableId, new Dictionary<long, long>());
                        _newOffsets[tableId].Add(primaryKey, offset);
                    }

                    // Links to and from this record carry a copy of its offset, so they are
                    // updated too.
                    UpdateOffsetInForeignKeys(tableId, primaryKey, offset);

                    if (IsTransactionOpen)
                    {
                        //If database is in transaction mode we make unused space
                        //of the record that was shifted to the end of file,
                        //but it will be rolled back in normal state when
                        //database is out of _transaction_
                        var spaces = _unusedSpaces.Where(space => space.Offset == indexOffset.Value &&
                                    space.UnusedSpaceType == SpaceType.FreeOnRollback);

                        var space = spaces.SingleOrDefault();

                        if (space != null)
                        {
                            ConvertToNormalUnusedSpace(space);
                        }
                    }
                    else
                    {
                        // Outside a transaction the index record is patched in place; inside one
                        // the new offset waits in _newOffsets for the next index rewrite.
                        var primaryKeyIndexOffset =
                        KeysCache.GetPrimaryKeyIndexOffset(tableId, primaryKey);

                        if (primaryKeyIndexOffset != null)
                        {
                            UpdatePrimaryKeyOffset(primaryKeyIndexOffset.Value, offset);
                        }
                    }

                    KeysCache.UpdatePrimaryKeyDataOffset(tableId, primaryKey, offset);
                }
            }
            saveItem.Bytes = data;
            saveItem.Offset = offset;
            saveItem.PrimaryKey = primaryKey;
            SaveToCache(saveItem);

            if (!IsTransactionOpen)
            {
                _indexLogic.SaveTableIndexIfDirty(tableId);
            }

            ExecuteTriggers(saveItem.Type, saveItem.Value, TriggerAction.AfterUpdate);
        }

        /// <summary>
        /// Updates the primary key record data offset.
        /// </summary>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="dataOffset">The data offset.</param>
        private void UpdatePrimaryKeyOffset(long indexOffset, long dataOffset)
        {
            _indexFileStream.Seek(indexOffset, SeekOrigin.Begin);
            Write(_indexFileStream, dataOffset);
        }

        /// <summary>
        /// Updates the foreign key record data offset.
        /// </summary>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="dataOffset">The data offset.</param>
        /// <param name="isParent">If parent - true, child - false.</param>
        private void UpdateForeignKeyOffset(long indexOffset, long dataOffset, bool isParent)
        {
            // The child offset follows the 8-byte parent offset in a foreign key record.
            _indexFileStream.Seek(isParent ? indexOffset : indexOffset + 8, SeekOrigin.Begin);
            Write(_indexFileStream, dataOffset);
        }

        /// <summary>
        /// Updates the offset in foreign keys.
        /// </summary>
        /// <param name="tableId">The table id.</param>
        /// <param name="primaryKey">The primary key.</param>
        /// <param name="newOffset">The new offset.</param>
        private void UpdateOffsetInForeignKeys(int tableId, long primaryKey, long newOffset)
        {
            if (!CheckIsParentOrChildTable(tableId))
                return;

            var fkQuery = KeysCache.GetForeignKeys().Where(item =>
                item.Key.ParentTableId == tableId && item.Key.ParentPrimaryKeyValue == primaryKey);

            foreach (var item in fkQuery)
            {
                // Inside a transaction only the cached copy changes, so the snapshot on disk still
                // holds the old offsets for rollback.
                if (!IsTransactionOpen)
                {
                    UpdateForeignKeyOffset(item.IndexOffset, newOffset, true);
                }
                item.Key.ParentOffset = newOffset;
            }

            fkQuery = KeysCache.GetForeignKeys().Where(item =>
                item.Key.ChildTableId == tableId && item.Key.ChildPrimaryKeyValue == primaryKey);


            foreach (var item in fkQuery)
            {
                if (!IsTransactionOpen)
                {
                    UpdateForeignKeyOffset(item.IndexOffset, newOffset, false);
                }
                item.Key.ChildOffset = newOffset;
            }
        }

        /// <summary>
        /// Add all so that we can recursively all of the items into the database
        /// </summary>
        /// <param name="queue">The queue.</param>
        /// <param name="foreignKeyValue">The child field value.</param>
        /// <param name="foreignKeyType">Type of the field.</param>
        /// <param name="relationship">The relationship.</param>
        /// <param name="relationshipType">Type of the parent object.</param>
        /// <param name="relationshipValue">The relationship value.</param>
        private void QueueSaveItem(Queue<SaveItem> queue, object foreignKeyValue, Type foreignKeyType, Relationship relationship, Type relationshipType, object relationshipValue)
        {
            // Null members create no save item and no link.
            if (foreignKeyValue == null) return;

            //Handle arrays
            if (foreignKeyValue is Array)
            {
                var array = (Array)foreignKeyValue;
                var elementType = array.GetType().GetElementType();

                // Array elements take the declared element type, not their runtime types.
                foreach (var item in array)
                {
                    queue.Enqueue(new SaveItem() { Value = item, Type = elementType, Relationship = relationship, RelationshipType = relationshipType, RelationshipValue = relationshipValue, IsNew = true });                    
                }
            }
            //Handle generic lists
            else if (foreignKeyValue is IList)
            {
                var list = (IList)foreignKeyValue;
                var listType = list.GetType();
                var childType = listType.IsGenericType ? listType.GetGenericArguments()[0] : typeof(object);

                // The child table is registered before any element is saved, even if the list is
                // empty.
                RegisterTable(childType);

                foreach (var item in list)
                {
                    queue.Enqueue(new SaveItem() { Value = item, Type = childType, Relationship = relationship, RelationshipType = relationshipType, RelationshipValue = relationshipValue, IsNew = true });
                }
            }
            //Normal child instance
            else
            {
                queue.Enqueue(new SaveItem() { Value = foreignKeyValue, Type = foreignKeyType, Relationship = relationship, RelationshipType = relationshipType, RelationshipValue = relationshipValue, IsNew = true });
            }
        }

        /// <summary>
        /// Saves the tree of objects recursively
        /// </summary>
        /// <param name="value">The top level object.</param>
        private T SaveTree<T>(T value) where T : class, new()
        {
            CheckIsOpened();

            var type = typeof(T);

            // Constraints are checked up front only when the root needs saving.
            var isDirty = GetIsDirtyValue(value);

            if (isDirty)
            {
                ValidateConstraints(type, value);
            }

            var saveItem = new SaveItem { Value = value, Type = type, IsNew = true };

            var queue = new Queue<SaveItem>();

            //This list is used to determine if we are revisiting a parent object that appears 
            //twice in the object graph.
            var visitedInstances = new List<SaveItem>();

            queue.Enqueue(saveItem);
            var isOkToCommit = true;
            var localTransaction = false;

            try
            {
                var foreignKeys = new List<ForeignKey>();

                while (queue.Count > 0)
                {
                    var queueItem = queue.Dequeue();

                    foreach (var item in GetTypeForeignKeyFields(queueItem.Type))
                    {
                        object foreignKeyValue = item.Key.GetValue(queueItem.Value);

                        //See if there is a cyclical reference to this object - in that case we do not need to insert it again - just the relationship
                        if (visitedInstances.Count(s => s.Value == foreignKeyValue) <= 0)
                        {
                            QueueSaveItem(queue, foreignKeyValue, item.Key.FieldType, item.Value, queueItem.Type, queueItem.Value);
                        }
                    }

                    foreach (var item in GetTypeForeignKeyProperties(queueItem.Type))
                    {
                        object foreignKeyValue = item.Key.GetValue(queueItem.Value, null);

                        //Parents should never be null. This would indicate the database was not setup properly
                        //- for example maybe a child had an actual type instead of a primitive key type
                        if (item.Value == Relationship.Parent && foreignKeyValue == null
                            && queueItem.Type.Name != item.Key.PropertyType.Name)
                        {
                            string error = string.Format(
                                "Foreign key constraint violation, parent {0} cannot be null for {1}",
                                item.Key.Name, queueItem.Type.Name);

                            throw new NinjaDbProException(error);
                        }

                        //See if there is a cyclical reference to this object - in that case we do not need to insert it again - just the relationship
                        if (visitedInstances.Count(s => s.Value == foreignKeyValue) <= 0)
                        {
                            QueueSaveItem(queue, foreignKeyValue, item.Key.PropertyType, item.Value, queueItem.Type, queueItem.Value);
                        }
                    }

                    //We simply allow Transaction operations when we detect changes from the root
                    isDirty = GetIsDirtyValue(value);

                    // Each item that needs saving is validated by its own IsDirty, since the root's
                    // is cleared once the root is saved.
                    if (GetIsDirtyValue(queueItem.Value))
                    {
                        ValidateConstraints(queueItem.Type, queueItem.Value);
                    }

                    //Root node is causing a save - no need to check after this initial check
                    if (isOkToCommit)
                    {
                        //Root node needs to save - start transaction if necessary
                        if (isDirty)
                        {
                            //Only use a transaction on multiple writes - if only 1 write occurs what's the point
                            if (!IsTransactionOpen && queue.Count > 0)
                            {
                                BeginTransaction();
                                localTransaction = true;
                            }

                            isOkToCommit = false;
                        }
                    }

                    //Insert / Update the record
                    InsertOrUpdate(queueItem);

                    //Create the relationship to the parent
                    if (queueItem.Relationship != null)
                    {
                        // Links are made to every saved instance that owns this item, and the
                        // owner was always saved first, so parent and child keys and offsets are
                        // known.
                        foreach (var relationship in visitedInstances.Where(x => x.Type == queueItem.RelationshipType
                            && x.Value == queueItem.RelationshipValue))
                        {
                            var parent = (queueItem.Relationship.Value == Relationship.Parent) ? queueItem : relationship;
                            var child = (queueItem.Relationship.Value == Relationship.Child) ? queueItem : relationship;

                            var parentTableId = _tablesId[parent.Type];
                            var childTableId = _tablesId[child.Type];

                            // For records already in the database, links that may no longer hold
                            // are queued for deletion; CheckForeignKeyExists below takes back
                            // those that are saved again.
                            if (!relationship.IsNew)
                            {
                                if (queueItem.Relationship.Value == Relationship.Parent &&
                                    !_foreignKeysToDelete.Any(
                                    x => x.ParentTableId == parentTableId &&
                                        x.ChildTableId == childTableId &&
                                        x.ChildPrimaryKeyValue == child.PrimaryKey))
                                {
                                    DeleteForeignKeysForChild(parentTableId, childTableId, child.PrimaryKey);
                                }
                                if (queueItem.Relationship.Value == Relationship.Child &&
                                    !_foreignKeysToDelete.Any(
                                    x => x.ParentTableId == parentTableId &&
                                        x.ChildTableId == childTableId &&
                                        x.ParentPrimaryKeyValue == parent.PrimaryKey))
                                {
                                    DeleteForeignKeysForParent(parentTableId, childTableId, parent.PrimaryKey);
                                }
                            }

                            if (!CheckForeignKeyExists(
                                parentTableId, childTableId,
                                parent.PrimaryKey, child.PrimaryKey))
                            {
                                foreignKeys.Add(new ForeignKey(parentTableId, childTableId,
                                    parent.PrimaryKey, child.PrimaryKey, parent.Offset, child.Offset));
                            }

                            if (_tablesReferences.ContainsKey(parentTableId))
                            {
                                var childTables = _tablesReferences[parentTableId];

                                if (!childTables.Contains(childTableId))
                                {
                                    childTables.Add(childTableId);
                                }
                            }
                            else
                            {
                                _tablesReferences.Add(parentTableId, new List<int> { childTableId });
                                // Only a new parent table sets the rewrite flag; adding a child to
                                // an existing parent's list changes the section without setting
                                // it.
                                _relationshipAdded = true;
                            }
                        }
                    }

                    visitedInstances.Add(queueItem);
                }

                // Links are appended only after every record in the tree has its key and offset.
                foreach (var foreignKey in foreignKeys)
                {
                    WriteForeignKey(_indexFileStream,
                        foreignKey.ParentTableId, foreignKey.ChildTableId,
                        foreignKey.ParentPrimaryKeyValue, foreignKey.ChildPrimaryKeyValue,
                        foreignKey.ParentOffset, foreignKey.ChildOffset);
                }

            }
            catch (Exception)
            {
                if (IsTransactionOpen)
                {
                    // Only a transaction this call started is rolled back; an outer transaction is
                    // left for its owner.
                    if (localTransaction)
                    {
                        RollbackTransaction();
                    }

                }
                throw;
            }

            if (IsTransactionOpen)
            {
                if (localTransaction)
                {
                    // Commit happens only after every record and link in the tree is written.
                    CommitTransaction();
                }

            }

            return (T)saveItem.Value;
        }

        /// <summary>
        /// Stores a typed object to the database
        /// Use this method for simple retrieval of non database objects.
        /// This method is better to use for most applications.
        /// It will be slower and larger if the object has a big tree structure and the tree is not really needed.
        /// </summary>
        /// <param name="value">The value.</param>
        public T Save<T>(T value) where T : class, new()
        {
            T retObj;

            lock (_locker)
            {
                retObj = SaveTree(value);
                // The index rewrite runs under the same lock, so a concurrent reader never sees
                // deleted keys as present.
                UpdateIndexIfDirty();
            }

            return retObj;
        }

        /// <summary>
        /// Save the specific properties or fields as described
        /// Type.MyProperty
        /// Type.MyField
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">The value to save.</param>
        /// <param name="fieldsOrPropertiesToSave">The field or properties to save.</param>
        public T SavePartial<T>(T value, List<string> fieldsOrPropertiesToSave) where T : class, new()
        {
            Type type = typeof(T);

            //Get the primary key
            var primaryKeyProperty = GetPrimaryKeyProperty(type);
            long primaryKey = Convert.ToInt64(primaryKeyProperty.GetValue(value, null));

            T loadedValue;
            
            //If primarykey == 0 then just make a new object otherwise grab it from the database
            if (primaryKey == 0)
                loadedValue = (T)System.Activator.CreateInstance(type);
            else
                loadedValue = Load<T>(primaryKey);
            
            //Now we roll through the [propertiesorfieldstoSave] and copy each br
            CopyPropertiesAndFields(value , loadedValue, type, fieldsOrPropertiesToSave);

            //Now save the loadedValue and this is the new object returned
            T newObject = Save(loadedValue);

            //Don't forget to set the primary key and return the object
            primaryKeyProperty.SetValue(value, primaryKeyProperty.GetValue(newObject, null), null);

            return newObject;
        }

        /// <summary>
        /// Save a list of items to the database within a transaction
        /// </summary>
        /// <param name="list">List to save.  NOTE: If a record has an IsDeleted property set to true it will be deleted from the database.</param>
        public List<T> Save<T>(List<T> list) where T : class, new()
        {
            lock (_locker)
            {
                var type = typeof(T);
                var primaryKeyProperty = GetPrimaryKeyProperty(type);
                var isDeletedProperty = GetIsDeletedProperty(type);
                var removeIndeces = new List<int>();
                var transactionStarted = false;

                // The whole list is saved in one transaction unless the caller already opened one.
                if (!IsTransactionOpen)
                {
                    BeginTransaction();
                    transactionStarted = true;
                }

                try
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        // IsDeleted true turns the save into a delete; false or null saves.
                        if (isDeletedProperty != null && (bool?)isDeletedProperty.GetValue(list[i], null) == true)
                        {
                            var primaryKey = Convert.ToInt64(primaryKeyProperty.GetValue(list[i], null));
                            DeleteTree(type, primaryKey);
                            removeIndeces.Add(i);
                        }
                        else
                        {
                            SaveTree(list[i]);
                        }
                    }

                    // Removing from the highest index down keeps the lower positions valid.
                    for (var i = removeIndeces.Count - 1; i >= 0; i--)
                    {
                        list.RemoveAt(removeIndeces[i]);
                    }

                    UpdateIndexIfDirty();
                }
                catch (Exception)
                {
                    if (IsTransactionOpen)
                    {
                        if (transactionStarted)
                        {
                            RollbackTransaction();
                        }

                    }
                    throw;
                }
                finally
                {
                    // Pending deletes are cleared even on failure, so they never carry over into
                    // the next save.
                    _primaryKeysToDelete.Clear();
                }

                if (IsTransactionOpen)
                {
                    if (transactionStarted)
                    {
                        CommitTransaction();
                    }

                }

                return list;
            }
        }
        #endregion

        #region "Delete"

        /// <summary>
        /// Delete the specified row.  Each row must contain a public property called "ID", "Id" or "(tablename)ID or (tablename)Id" that is the primary key field or an Exception is thrown.
        /// </summary>
        /// <param name="row">The row to delete.</param>
        public int Delete<T>(T row) where T : class, new()
        {
            lock (_locker)
            {
                var type = typeof(T);
                // This call throws for a type with no key, so the ContainsKey check below is
                // always true when reached.
                GetPrimaryKeyProperty(type);

                if (!_primaryKeyProperties.ContainsKey(type))
                {
                    return 0;
                }

                return Delete<T>(Convert.ToInt64(_primaryKeyProperties[type].GetValue(row, null)));
            }
        }

        /// <summary>
        /// Delete all rows with the specified primary keys
        /// </summary>
        /// <param name="primaryKeys">Primary keys.</param>
        public int Delete<T>(params long[] primaryKeys) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                // The counter is only increased while the index is rewritten, so it counts records
                // actually removed, including children dropped with their parents.
                _deletedPrimaryKeysNumber = 0;

                var type = typeof(T);

                foreach (var primaryKey in primaryKeys)
                {
                    DeleteTree(type, primaryKey);
                }

                // Deletes only take effect when the index is rewritten here.
                UpdateIndexIfDirty();
                _primaryKeysToDelete.Clear();
                return _deletedPrimaryKeysNumber;
            }
        }

        /// <summary>
        /// Delete the specified row by its primary key
        /// </summary>
        /// <param name="primaryKey">Primary key.</param>
        public int Delete<T>(long primaryKey) where T : class, new()
        {
            lock (_locker)
            {
                _deletedPrimaryKeysNumber = 0;

                var type = typeof(T);

                DeleteTree(type, primaryKey);

                UpdateIndexIfDirty();
                _primaryKeysToDelete.Clear();
                return _deletedPrimaryKeysNumber;
            }
        }

        /// <summary>
        /// Deletes object and all its children
        /// </summary>
        private void DeleteTree(Type type, long primaryKey)
        {
            // The cache entry goes first so later reads cannot return the deleted record.
            _simpleCache.Remove(BuildKey(type, primaryKey));

            CheckIsOpened();
            if (_tablesId.ContainsKey(type))
            {
                var tableId = _tablesId[type];
                // Deleting only queues the key; children are found while the index is rewritten,
                // through their links.
                AddPrimaryKeyToDelete(tableId, primaryKey);
            }
        }

        #endregion

        #region "Database information"

        /// <summary>
        /// Counts all rows in the table for the given type
        /// </summary>
        public int RowCount<T>() where T : class, new()
        {
            var count = 0;

            lock (_locker)
            {
                CheckIsOpened();

                var type = typeof(T);

                if (_tablesId.ContainsKey(type))
                {
                    // The count comes from the key cache, so rows already queued for deletion are
                    // no longer counted.
                    count = CountPrimaryKeys(_tablesId[type]);
                }
            }

            return count;
        }

        /// <summary>
        /// Truncates all records for the type  specified.
        /// </summary>
        public int Truncate<T>() where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                _deletedPrimaryKeysNumber = 0;

                var type = typeof (T);
                if (_tablesId.ContainsKey(type))
                {
                    var tableId = _tablesId[type];

                    // The truncated table must come first in the list, because CopyIndices counts
                    // deleted rows only for the table at position 0.
                    _tablesToDelete.Add(tableId);

                    var childTableIds = GetChildTablesId(tableId);
                    // Child tables are truncated too, and their ids and relationships are removed.
                    _tablesToDelete.AddRange(childTableIds);

                    var allTypes = new List<Type>();

                    foreach (var tableIdToDelete in _tablesToDelete)
                    {
                        if (_tablesReferences.ContainsKey(tableIdToDelete))
                        {
                            _tablesReferences.Remove(tableIdToDelete);
                        }

                        foreach (var keyValuePair in _tablesId)
                        {
                            if (keyValuePair.Value == tableIdToDelete)
                            {
                                allTypes.Add(keyValuePair.Key);
                                break;
                            }
                        }
                    }

                    foreach (var removeType in allTypes)
                    {
                        _indexLogic.RemoveTypeFromIndexes(removeType);
                        // Removing the type frees its table id; the next RegisterTable can give it
                        // out again.
                        _tablesId.Remove(removeType);
                        _maxIds.Remove(removeType);
                    }

                    // The index rewrite drops every key of the listed tables, and the tables
                    // definition without them is written.
                    ForceUpdateIndexFile(false);
                    _tablesToDelete.Clear();
                }

                return _deletedPrimaryKeysNumber;
            }
        }

        #endregion

        #region "Get Data"

        /// <summary>
        /// Gets typed object by specified primary key
        /// </summary>
        /// <param name="primaryKey">Primary key value.</param>
        public T Load<T>(long primaryKey) where T : class, new()
        {
            lock (_locker)
            {
                CheckIsOpened();

                var type = typeof(T);

                if (_tablesId.ContainsKey(type))
                {
                    var tableId = _tablesId[type];
                    var indexOffset = KeysCache.GetPrimaryKeyDataOffset(tableId, primaryKey);

                    if (indexOffset != null)
                    {
                        var returnedObject = (T)ReadRecord(indexOffset.Value, type, primaryKey);

                        // Load always brings the full tree of parents and children, which can read
                        // many records.
                        LoadEntireTree(returnedObject, type, primaryKey);

                        return returnedObject;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the typed object by specified primary key.  Only populates the selectedPropertiesandFields and fill the result with default values so caution when saving after loading partially
        /// </summary>
        /// <param name="primaryKey">Primary key value.</param>
        /// <param name="propertiesOrFieldsToLoad">List of FieldName and PropertyName to load in the format Type.PropertyName or Type.FieldName eg.  Customer.FirstName or Invoice.Total</param>
        /// <returns></returns>
        public T LoadPartial<T>(long primaryKey, List<string> propertiesOrFieldsToLoad) where T : class, new()
        {
            T loadedValue = Load<T>(primaryKey);

            //Create an instance of the new object which should be empty
            T destinationObject = new T();

            //We found the load object we can stop now because we cannot load partial objects of children
            CopyPropertiesAndFields(loadedValue, destinationObject, typeof(T), propertiesOrFieldsToLoad);

            return destinationObject;
        }

        /// <summary>
        /// Gets the object by specified primary key.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="primaryKey">Primary key value.</param>
        /// <returns></returns>
        public object Load(Type type, long primaryKey)
        {
            lock (_locker)
            {
                CheckIsOpened();

                if (_tablesId.ContainsKey(type))
                {
                    var tableId = _tablesId[type];
                    var indexOffset = KeysCache.GetPrimaryKeyDataOffset(tableId, primaryKey);

                    if (indexOffset != null)
                    {
                        var returnedObject = ReadRecord(indexOffset.Value, type, primaryKey);

                        LoadEntireTree(returnedObject, type, primaryKey);

                        return returnedObject;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Loads all objects of Type T
        /// </summary>
        public List<T> LoadAll<T>() where T : class, new()
        {
            return LoadPage<T>(1, int.MaxValue, true);
        }

        /// <summary>
        /// Loads all objects by page
        /// </summary>
        /// <param name="pageNumber">1 based page number</param>
        /// <param name="pageSize">How many records in a page</param>
        /// <param name="ascending">Sort ascending flag</param>
        public List<T> LoadPage<T>(int pageNumber, int pageSize, bool ascending) where T : class, new()
        {
            ValidatePageParameters(pageNumber, pageSize);

            lock (_locker)
            {
                CheckIsOpened();

                var returnedObjects = new List<T>();

                var type = typeof(T);

                if (_tablesId.ContainsKey(type))
                {
                    IEnumerable<PrimaryKey>  primaryKeys = KeysCache.GetPrimaryKeys(_tablesId[type]);

                    if (!ascending)
                    {
                        // Ascending keeps cache order; only descending is sorted, by key value.
                        primaryKeys = primaryKeys.OrderByDescending(o => o.Value);
                    }

                    primaryKeys = primaryKeys.Skip((pageNumber - 1) * pageSize).Take(pageSize);

                    foreach (var primaryKey in primaryKeys)
                    {
                        var returnedObject = (T) ReadRecord(primaryKey.Offset, type, primaryKey.Value);

                        // Records that failed to deserialize are skipped, so a page can hold fewer
                        // than pageSize items.
                        if (returnedObject != null)
                        {
                            returnedObjects.Add(returnedObject);
                        }
                    }
                }

                return returnedObjects;
            }
        }
        /// <summary>
        /// Loads all objects of Type T
        /// </summary>
        public List<T> LoadAllWithChildren<T>() where T : class, new()
        {
            return LoadPageWithChildren<T>(1, int.MaxValue, true);
        }

        /// <summary>
        /// Loads all objects by page (including children / parents)
        /// </summary>
        /// <param name="pageNumber">1 based page number</param>
        /// <param name="pageSize">How many records in a page</param>
        /// <param name="ascending">Sort ascending flag</param>
        public List<T> LoadPageWithChildren<T>(int pageNumber, int pageSize, bool ascending) where T : class, new()
        {
            ValidatePageParameters(pageNumber, pageSize);

            lock (_locker)
            {
                CheckIsOpened();

                var returnedObjects = new List<T>();

                var type = typeof(T);

                if (_tablesId.ContainsKey(type))
                {
                    IEnumerable<PrimaryKey> primaryKeys = KeysCache.GetPrimaryKeys(_tablesId[type]);

                    if (!ascending)
                    {
                        primaryKeys = primaryKeys.OrderByDescending(o => o.Value);
                    }

                    primaryKeys = primaryKeys.Skip((pageNumber - 1) * pageSize).Take(pageSize);

                    foreach (var primaryKey in primaryKeys)
                    {
                        var returnedObject = (T)ReadRecord(primaryKey.Offset, type, primaryKey.Value);
                        // The tree loader returns at once for a null record.
                        LoadEntireTree(returnedObject, type, primaryKey.Value);
                        if (returnedObject != null)
                        {
                            returnedObjects.Add(returnedObject);
                        }
                    }
                }

                return returnedObjects;
            }
        }

        /// <summary>
        /// Validates the page parameters are usable.
        /// </summary>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// pageNumber;pageNumber must be greater than zero
        /// or
        /// pageSize;pageSize must be greater than zero
        /// </exception>
        private void ValidatePageParameters(int pageNumber, int pageSize)
        {
            if (pageNumber <= 0)
            {
                throw new ArgumentOutOfRangeException("pageNumber", "pageNumber must be greater than zero");
            }
            if (pageSize <= 0)
            {
                throw new ArgumentOutOfRangeException("pageSize", "pageSize must be greater than zero");
            }
        }

        /// <summary>
        /// Clones the data structure - no data is copied to new object.
        /// </summary>
        /// <returns></returns>
        public List<Table> LoadSchema()
        {
            lock (_locker)
            {
                var tables = new List<Table>();

                foreach (var type in _tablesId.Keys)
                {
                    var table = new Table
                    {
                        TableType = type,
                        Fields = new List<Field>(),
                        Indexes = GetIndexesForType(type)
                    };

                    foreach (var field in GetTypeFields(type))
                    {
                        table.Fields.Add(new Field { FieldType = field.FieldType, Name = field.Name });
                    }

                    foreach (var property in GetTypeProperties(type))
                    {
                        table.Fields.Add(new Field { FieldType = property.PropertyType, Name = property.Name });
                    }

                    tables.Add(table);
                }

                return tables;
            }
        }

        /// <summary>
        /// Determines whether the specified index name exists for the given table type.
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="indexName">Name of the index.</param>
        /// <returns>
        ///   <c>true</c> if the specified index name exists; otherwise, <c>false</c>.
        /// </returns>
        public bool IndexExists<T>(string indexName) where T : class, new()
        {
            return IndexExists(typeof(T), indexName);
        }

        /// <summary>
        /// Determines whether the specified index name exists for the given table type.
        /// </summary>
        /// <param name="type">The record type.</param>
        /// <param name="indexName">Name of the index.</param>
        /// <returns>
        ///   <c>true</c> if the specified index name exists; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// type
        /// or
        /// indexName
        /// </exception>
        public bool IndexExists(Type type, string indexName)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (String.IsNullOrEmpty(indexName))
                throw new ArgumentNullException("indexName");

            if (!_tablesId.ContainsKey(type))
                return false;

            return GetIndexesForType(type).Contains(indexName);
        }

        /// <summary>
        /// Gets all indexes for the given type
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private List<string> GetIndexesForType(Type type)
        {
            var indexes = new List<string>();

            // The primary key name is listed first as an index of every table.
            indexes.Add(GetPrimaryKeyProperty(type).Name);

            var tableId = GetTableId(type);
            indexes.AddRange(_indexLogic.GetIndexesForType(tableId));

            return indexes;
        }
        #endregion

        #region "IDisposable Support"

        /// <summary>
        /// Dispose of currently open database
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Closes the streams - be careful because this will cause errors if a database operation occurs after this call
        /// </summary>
        /// <remarks>Depending on the platform all data might not be flushed to the file system.  Close the database to ensure all data is flushed.</remarks>
        private void CloseStreams()
        {
            if (_indexFileStream != null)
            {
                _indexFileStream.Close();
                _indexFileStream = null;
            }
            if (_dataFileStream != null)
            {
                _dataFileStream.Close();
                _dataFileStream = null;
            }
        }

        /// <summary>
        /// Dispose of currently open database
        /// </summary>
        /// <param name="isDisposing">If set to <c>true</c> then dispose streams.</param>
        private void Dispose(bool isDisposing)
        {
            lock (_locker)
            {
                if (_disposed)
                    return;

                if (isDisposing)
                {
                    CloseStreams();

                    if (_storage != null)
                    {
                        _storage.Dispose();
                    }

                    // Finalization is suppressed though no finalizer is shown.
                    GC.SuppressFinalize(this);
                }

                _disposed = true;
                // Disposing does not write the Closed state, so the next open of these files runs
                // the unclean-shutdown scan.
                IsDatabaseOpen = false;
            }
        }

        #endregion
    }
}
