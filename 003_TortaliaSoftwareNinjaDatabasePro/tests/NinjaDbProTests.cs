/*
 * Shared fixtures and general tests for the database. The record types each exercise one feature:
 * Person has a marked primary key and a nullable date, Note has an int key, Order and OrderLine
 * are a parent with child records, Account carries constraint attributes, and Chore has nullable
 * IsDirty and IsDeleted flags. DatabaseTest opens a file-based database in a new temporary folder
 * for each test, can reopen it or open a copy of its current files, and deletes both folders on
 * Dispose. The test classes cover opening and closing, saving and loading, deletes and packing,
 * transactions, backup and XML export, triggers and constraints, encoded data, the cache, and the
 * default isolated storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TortaliaSoftware.NinjaDatabasePro;
using TortaliaSoftware.NinjaDatabasePro.Constraint;
using Xunit;

namespace TortaliaSoftware.NinjaDatabasePro.Tests
{
    /// <summary>
    /// Id is marked as the primary key and is set on save; the first record gets 1. Born is
    /// nullable so tests can store and match null values.
    /// </summary>
    public class Person
    {
        [PrimaryKey]
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public DateTime? Born { get; set; }
    }

    /// <summary>
    /// Id is an int, not a long, so partial saves are also checked with an int key. Body is the
    /// text that the full-text tests index.
    /// </summary>
    public class Note
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }

    public class Order
    {
        public long Id { get; set; }
        public string Number { get; set; }

        /// <summary>
        /// Lines are stored as rows of OrderLine's own table. They come back through the
        /// WithChildren loads, and deleting the order removes them.
        /// </summary>
        [ForeignKey(Relationship.Child)]
        public List<OrderLine> Lines { get; set; }
    }

    public class OrderLine
    {
        public long Id { get; set; }
        public string Product { get; set; }
    }

    /// <summary>
    /// Used by the constraint tests. The caption appears in the error message for a missing
    /// UserName, a Code over five characters is refused, and a null Plan is saved as "basic".
    /// </summary>
    public class Account
    {
        public long Id { get; set; }

        [Required, Caption("User name")]
        public string UserName { get; set; }

        [MaxLength(5)]
        public string Code { get; set; }

        [DefaultValue("basic")]
        public string Plan { get; set; }
    }

    /// <summary>
    /// Both flags are nullable. The tests show a null IsDirty still saves changes and a null
    /// IsDeleted still saves the record. Helpers are child Accounts, which are checked against
    /// Account's constraints when the Chore has IsDirty set.
    /// </summary>
    public class Chore
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public bool? IsDirty { get; set; }
        public bool? IsDeleted { get; set; }

        [ForeignKey(Relationship.Child)]
        public List<Account> Helpers { get; set; }
    }

    /// <summary>
    /// Stores every instance the database passes to it, in call order, so tests can count calls and
    /// check what was passed.
    /// </summary>
    public class RecordingTrigger : ITrigger
    {
        public TriggerAction TriggerAction { get; set; }
        public Type TriggerType { get; set; }
        public List<object> Seen = new List<object>();

        public void ExecuteTrigger(Type type, object instance)
        {
            Seen.Add(instance);
        }
    }

    /// <summary>
    /// Opens a file database in a folder of its own, as a caller does
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        /// <summary>
        /// A new folder and a new name for every test instance, so tests never share files.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ndp-" + Guid.NewGuid().ToString("N"));
        protected readonly string Name = "Test" + Guid.NewGuid().ToString("N").Substring(0, 6);
        protected NinjaDbPro Db;

        /// <summary>
        /// Each test begins with the database already open.
        /// </summary>
        protected DatabaseTest()
        {
            Db = Open();
        }

        /// <summary>
        /// With no folder given, the test's own folder is used. FileDatabase is set before opening,
        /// in place of the default isolated storage.
        /// </summary>
        protected NinjaDbPro Open(string folder = null)
        {
            var db = new NinjaDbPro(folder ?? Folder, Name) { Storage = new FileDatabase() };
            db.OpenDatabase();
            return db;
        }

        /// <summary>
        /// Opens a copy of the files as they are now, as after a crash
        /// </summary>
        protected NinjaDbPro OpenCrashedCopy()
        {
            // Flush pushes pending writes into the files before they are copied. Db is not closed,
            // so the copy looks like a database that was never shut down.
            Db.Flush();
            var copy = Folder + "-copy";
            Directory.CreateDirectory(copy);
            foreach (var file in Directory.GetFiles(Folder))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)), true);
            return Open(copy);
        }

        /// <summary>
        /// A new instance reads the same files, so later checks see only what was written to disk.
        /// </summary>
        protected void Reopen()
        {
            Db.CloseDatabase();
            Db = Open();
        }

        protected List<Person> SavePeople(params string[] names)
        {
            // The record at position i gets Age 20 + i, so ("Cy", "Al", "Bo") gives 20, 21, 22.
            // The saved instances are returned in order with their ids set.
            return names.Select((name, i) => Db.Save(new Person { Name = name, Age = 20 + i })).ToList();
        }

        /// <summary>
        /// The copy folder exists only if OpenCrashedCopy was called.
        /// </summary>
        public void Dispose()
        {
            Db.Dispose();
            foreach (var folder in new[] { Folder, Folder + "-copy" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }
    }

    public class DatabaseLifecycleTests : DatabaseTest
    {
        [Fact]
        public void CreateOpenCloseReopenKeepsRecords()
        {
            Assert.True(Db.IsDatabaseOpen);
            Assert.True(Db.DoesDatabaseExist());
            // A new database and the same one after a reopen both report file version 2.24.
            Assert.Equal(2.24m, Db.DatabaseFileVersion);
            var alice = Db.Save(new Person { Name = "Alice", Age = 30, Born = new DateTime(1990, 5, 1) });

            Reopen();

            var loaded = Db.Load<Person>(alice.Id);
            Assert.Equal("Alice", loaded.Name);
            Assert.Equal(new DateTime(1990, 5, 1), loaded.Born);
            Assert.Equal(2.24m, Db.DatabaseFileVersion);
            Assert.True(Db.DataFileSize > 0 && Db.IndexFileSize > 0);
        }

        [Fact]
        public void DatabaseNotClosedIsRepairedOnNextOpen()
        {
            var alice = SavePeople("Alice")[0];
            // The copy was never closed. Opening it must still return the saved record.
            var second = OpenCrashedCopy();
            Assert.Equal("Alice", second.Load<Person>(alice.Id).Name);
            second.CloseDatabase();
        }

        [Fact]
        public void OperationsNeedAnOpenDatabase()
        {
            Db.CloseDatabase();
            // A save after CloseDatabase throws rather than reopening the database.
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person()));
        }

        [Fact]
        public void DeleteEntireDatabaseRemovesFiles()
        {
            SavePeople("Alice");
            Db.CloseDatabase();
            // The database is closed before its files are deleted.
            Db.DeleteEntireDatabase();
            Assert.False(Db.DoesDatabaseExist());
        }
    }

    public class SaveAndLoadTests : DatabaseTest
    {
        [Fact]
        public void SaveInsertsThenUpdates()
        {
            var person = Db.Save(new Person { Name = "Alice", Age = 30 });
            // Save fills in the key on the instance it returns. The second save of the same
            // instance updates that row instead of adding one.
            Assert.Equal(1, person.Id);

            person.Name = "Alicia";
            Db.Save(person);

            Assert.Equal(1, Db.RowCount<Person>());
            Assert.Equal("Alicia", Db.Load<Person>(person.Id).Name);

            // An IsDirty left null counts as dirty.
            var chore = Db.Save(new Chore { Title = "Sweep" });
            chore.Title = "Mop";
            chore.IsDirty = null;
            Db.Save(chore);
            Assert.Equal("Mop", Db.Load<Chore>(chore.Id).Title);
        }

        [Fact]
        public void UpdateToALongerRecordMovesIt()
        {
            var people = SavePeople("A", "B");
            // The record grows from one character to 500, so it no longer fits where it was
            // stored. The reopen then checks that both it and its neighbour B are intact.
            people[0].Name = new string('x', 500);
            Db.Save(people[0]);
            Reopen();
            Assert.Equal(500, Db.Load<Person>(people[0].Id).Name.Length);
            Assert.Equal("B", Db.Load<Person>(people[1].Id).Name);
        }

        [Fact]
        public void RecordWrittenWhereDeletedOnesStoodIsNotOverwritten()
        {
            // Four records, each with a 20-character name.
            var people = new[] { 'a', 'b', 'c', 'z' }.Select(c => new Person { Name = new string(c, 20) }).ToList();
            Db.Save(people);
            Db.Delete(people[0]);
            Db.Delete(people[1]);
            // The 40-character record is written after a and b are freed. Freeing c and then
            // saving e must not damage d's text.
            var d = Db.Save(new Person { Name = new string('d', 40) });
            Db.Delete(people[2]);
            Db.Save(new Person { Name = "eeeee" });

            Assert.Equal(new string('d', 40), Db.Load<Person>(d.Id).Name);
        }

        [Fact]
        public void SaveListSavesEveryRecord()
        {
            // LoadAll returns records in the order they were saved.
            Db.Save(new List<Person> { new Person { Name = "A" }, new Person { Name = "B" } });
            Assert.Equal(new[] { "A", "B" }, Db.LoadAll<Person>().Select(p => p.Name));

            // An IsDeleted left null saves the record.
            Db.Save(new List<Chore> { new Chore { Title = "Sweep" } });
            Assert.Equal(1, Db.RowCount<Chore>());
        }

        [Fact]
        public void SavePartialCopiesOnlyNamedMembersWithAnIntKey()
        {
            var note = Db.Save(new Note { Title = "Old", Body = "Kept" });
            // Member names are given with their type in front. Body is not listed, so "Ignored" is
            // not copied over the stored "Kept".
            Db.SavePartial(new Note { Id = note.Id, Title = "New", Body = "Ignored" }, new List<string> { "Note.Title" });

            var loaded = Db.Load<Note>(note.Id);
            Assert.Equal("New", loaded.Title);
            Assert.Equal("Kept", loaded.Body);
        }

        [Fact]
        public void LoadPartialFillsOnlyNamedMembers()
        {
            var alice = SavePeople("Alice")[0];
            var partial = Db.LoadPartial<Person>(alice.Id, new List<string> { "Person.Name" });
            Assert.Equal("Alice", partial.Name);
            // Members not listed are left at their default values.
            Assert.Equal(0, partial.Age);
        }

        [Fact]
        public void LoadAllPageQueryAndCount()
        {
            SavePeople("A", "B", "C", "D", "E");

            Assert.Equal(5, Db.RowCount<Person>());
            Assert.Equal(5, Db.LoadAll<Person>().Count);
            // Pages are counted from 1 with two per page: A, B | C, D | E. Page 2 is C, D.
            Assert.Equal(new[] { "C", "D" }, Db.LoadPage<Person>(2, 2, true).Select(p => p.Name));
            // Descending order starts from the last record, so page 1 is E, D.
            Assert.Equal(new[] { "E", "D" }, Db.LoadPage<Person>(1, 2, false).Select(p => p.Name));
            Assert.Equal(new[] { "A", "B", "C", "D", "E" }, Db.CreateObjectQuery<Person>().Select(p => p.Name));
            // Page 0 is outside the range.
            Assert.Throws<ArgumentOutOfRangeException>(() => Db.LoadPage<Person>(0, 2, true));
        }

        [Fact]
        public void MissingRecordLoadsAsNull()
        {
            // A key with no record returns null rather than throwing.
            Assert.Null(Db.Load<Person>(42));
        }

        [Fact]
        public void ParentWithChildrenRoundTrips()
        {
            var order = Db.Save(new Order { Number = "A-1", Lines = new List<OrderLine> { new OrderLine { Product = "Pen" }, new OrderLine { Product = "Ink" } } });
            Db.Save(new Order { Number = "A-2", Lines = new List<OrderLine> { new OrderLine { Product = "Cap" } } });
            Reopen();

            var orders = Db.LoadAllWithChildren<Order>();
            Assert.Equal(new[] { "Pen", "Ink" }, orders[0].Lines.Select(l => l.Product));
            Assert.Equal(new[] { "Cap" }, orders[1].Lines.Select(l => l.Product));
            // With one order per page in descending order, page 1 is the last order saved.
            Assert.Equal("A-2", Db.LoadPageWithChildren<Order>(1, 1, false).Single().Number);
            // All three lines from both orders are rows in the OrderLine table.
            Assert.Equal(3, Db.RowCount<OrderLine>());
            Assert.Equal(order.Id, Db.Load<Order>(order.Id).Id);
        }
    }

    public class DeleteTests : DatabaseTest
    {
        [Fact]
        public void DeleteByRowAndByKeys()
        {
            var people = SavePeople("A", "B", "C", "D");

            // Delete returns the number of rows removed.
            Assert.Equal(1, Db.Delete(people[0]));
            Assert.Equal(2, Db.Delete<Person>(people[1].Id, people[2].Id));
            Reopen();

            Assert.Equal(new[] { "D" }, Db.LoadAll<Person>().Select(p => p.Name));
            Assert.Null(Db.Load<Person>(people[0].Id));
        }

        [Fact]
        public void TruncateEmptiesOnlyThatTable()
        {
            SavePeople("A", "B");
            Db.Save(new Note { Title = "N" });

            // Truncate returns the number of rows removed and leaves other tables untouched.
            Assert.Equal(2, Db.Truncate<Person>());
            Assert.Equal(0, Db.RowCount<Person>());
            Assert.Equal(1, Db.RowCount<Note>());
        }

        [Fact]
        public void TruncatingAChildTableDropsItsLinks()
        {
            // Order's table comes first, so the table id OrderLine frees is given out again.
            var order = Db.Save(new Order { Number = "A-1" });
            order.Lines = new List<OrderLine> { new OrderLine { Product = "Pen" }, new OrderLine { Product = "Ink" } };
            Db.Save(order);
            Db.Truncate<OrderLine>();
            // The order must still load after this new, unrelated line is saved.
            Db.Save(new OrderLine { Product = "Loose" });

            Assert.Equal("A-1", Db.Load<Order>(order.Id).Number);
        }

        [Fact]
        public void DeletingAParentDropsItsChildren()
        {
            var order = Db.Save(new Order { Number = "A", Lines = new List<OrderLine> { new OrderLine { Product = "Pen" } } });
            Db.Delete(order);
            // After the parent is deleted and the file is packed, neither table holds any rows.
            Db.Pack();
            Assert.Equal(0, Db.RowCount<Order>());
            Assert.Equal(0, Db.RowCount<OrderLine>());
        }

        [Fact]
        public void PackAndRecalculateReclaimFreedSpace()
        {
            var people = SavePeople("A", "B", "C");
            Db.Delete(people[0]);
            var before = Db.DataFileSize;

            // After a delete, Pack reports a positive result and the data file shrinks. The
            // remaining rows keep their order, both now and after a reopen.
            Db.ReCalculateUnusedSpace();
            Assert.True(Db.Pack() > 0);
            Assert.True(Db.DataFileSize < before);
            Assert.Equal(new[] { "B", "C" }, Db.LoadAll<Person>().Select(p => p.Name));
            Reopen();
            Assert.Equal(new[] { "B", "C" }, Db.LoadAll<Person>().Select(p => p.Name));

            // Packing straight after an open moves a child whose parent stays where it was.
            var order = Db.Save(new Order { Number = "A-1", Lines = new List<OrderLine> { new OrderLine { Product = "Pen" }, new OrderLine { Product = "Ink" } } });
            // Only the child is deleted. The reopen means the pack below runs straight after an
            // open.
            Db.Delete(order.Lines[0]);
            Reopen();
            Db.Pack();
            Assert.Equal("Ink", Db.LoadAllWithChildren<Order>().Single().Lines.Single().Product);
        }
    }

    public class TransactionTests : DatabaseTest
    {
        [Fact]
        public void CommitKeepsAndRollbackUndoes()
        {
            var kept = SavePeople("Kept")[0];

            Db.BeginTransaction();
            SavePeople("Committed");
            Db.CommitTransaction();

            Db.BeginTransaction();
            SavePeople("RolledBack");
            kept.Name = "Changed";
            Db.Save(kept);
            // Id 2 is "Committed". A new record, an update and a delete all happen inside the
            // transaction, and the rollback must undo all three.
            Db.Delete<Person>(2);
            Db.RollbackTransaction();

            Assert.Equal(new[] { "Kept", "Committed" }, Db.LoadAll<Person>().Select(p => p.Name));
            Reopen();
            Assert.Equal(new[] { "Kept", "Committed" }, Db.LoadAll<Person>().Select(p => p.Name));

            // Links a rolled-back save was to replace are kept.
            var order = Db.Save(new Order { Number = "A-1", Lines = new List<OrderLine> { new OrderLine { Product = "Pen" } } });
            Db.BeginTransaction();
            order.Lines = new List<OrderLine> { new OrderLine { Product = "Ink" } };
            Db.Save(order);
            Db.RollbackTransaction();
            Reopen();
            Assert.Equal("Pen", Db.LoadAllWithChildren<Order>().Single().Lines.Single().Product);
        }

        [Fact]
        public void TransactionLeftOpenIsRolledBackOnOpen()
        {
            SavePeople("Kept");
            Db.BeginTransaction();
            // The transaction is never committed, so opening the copy must drop "Lost".
            SavePeople("Lost");

            var second = OpenCrashedCopy();
            Assert.Equal(new[] { "Kept" }, second.LoadAll<Person>().Select(p => p.Name));
            second.CloseDatabase();
        }

        [Fact]
        public void FailedListSaveIsRolledBackWithoutFreeingSpaceTwice()
        {
            SavePeople("Al");
            Db.BeginTransaction();
            SavePeople("Bo");
            // This rollback happens before the failed save below. Later saves must still work and
            // produce no stray rows.
            Db.RollbackTransaction();

            // Id 99 was never stored, so the list save fails. Cy, saved earlier in the same call,
            // must not be kept either.
            Assert.ThrowsAny<Exception>(() => Db.Save(new List<Person> { new Person { Name = "Cy" }, new Person { Id = 99 } }));
            SavePeople("Bo", "Cy");

            Assert.Equal(new[] { "Al", "Bo", "Cy" }, Db.LoadAll<Person>().Select(p => p.Name));
        }

        [Fact]
        public void BulkOperationCommitsAndRollsBack()
        {
            Db.BeginBulkOperation();
            SavePeople("A", "B");
            // Bulk operations commit and roll back like transactions.
            Db.CommitBulkOperation();

            Db.BeginBulkOperation();
            SavePeople("C");
            Db.RollbackBulkOperation();

            Assert.Equal(new[] { "A", "B" }, Db.LoadAll<Person>().Select(p => p.Name));
            // No transaction is open after the bulk operations, so the first begin succeeds and
            // the nested second one throws.
            Assert.Throws<NinjaDbProException>(() => { Db.BeginTransaction(); Db.BeginTransaction(); });
        }
    }

    public class BackupAndExportTests : DatabaseTest
    {
        [Fact]
        public void BackupRestoreAndDeleteBackup()
        {
            SavePeople("A");
            // The backup is taken while the database is closed.
            Db.CloseDatabase();
            Db.Backup(1);
            Db.OpenDatabase();
            SavePeople("B");
            // A second backup under the same number, tried with the database open, is refused.
            Assert.Throws<NinjaDbProException>(() => Db.Backup(1));
            Db.CloseDatabase();

            // Restore and DeleteBackup run on the closed instance, then a new instance reads the
            // restored files.
            Db.Restore(1);
            Db.DeleteBackup(1);
            Db = Open();

            Assert.Equal(new[] { "A" }, Db.LoadAll<Person>().Select(p => p.Name));
            Assert.False(Directory.Exists(Db.DatabaseName + "-Backup-1"));
        }

        [Fact]
        public void TableExportsToXmlAndImportsAgain()
        {
            SavePeople("A", "B");
            // The XML holds an element for each member, such as <Name>A</Name>.
            var xml = Db.ExportTableToXml<Person>();
            Db.Truncate<Person>();

            Db.ImportTableFromXml<Person>(xml);

            Assert.Contains("<Name>A</Name>", xml);
            Assert.Equal(new[] { "A", "B" }, Db.LoadAll<Person>().Select(p => p.Name));

            // Keys imported after a key was given out are not given out again.
            Db.Truncate<Person>();
            SavePeople("C");
            // The imported keys are 5 and 2, so the next key given out is 6.
            Db.ImportTableFromXml<Person>(xml.Replace("<Id>1</Id>", "<Id>5</Id>"));
            Assert.Equal(6, SavePeople("D")[0].Id);
        }

        [Fact]
        public void SchemaIsExportedAndLoaded()
        {
            SavePeople("A");
            Reopen();

            var person = Db.ExportSchema().Single(s => s.Name == "Person");
            // Each exported definition is C# source text that includes property declarations.
            Assert.Contains(" Name { get; set; }", person.Definition);

            // The loaded schema gives each field's name and CLR type.
            var table = Db.LoadSchema().Single(t => t.TableType == typeof(Person));
            Assert.Contains(table.Fields, f => f.Name == "Age" && f.FieldType == typeof(int));

            // A type removed and registered again gets its entry back.
            var schema = new ExportSchemaLogic(Db);
            schema.RegisterType(typeof(Note));
            schema.RemoveType(typeof(Note));
            schema.RegisterType(typeof(Note));
            Assert.Contains(schema.GetSchema(), s => s.Name == "Note");
        }
    }

    public class TriggerAndConstraintTests : DatabaseTest
    {
        [Fact]
        public void TriggersFireForTheirActionAndType()
        {
            // This trigger is limited to Person, so the Note insert does not reach it and it
            // records one instance.
            var insert = new RecordingTrigger { TriggerAction = TriggerAction.BeforeInsert, TriggerType = typeof(Person) };
            // The second save of alice is the update. The trigger gets the same instance that was
            // passed to Save.
            var update = new RecordingTrigger { TriggerAction = TriggerAction.AfterUpdate };
            // The delete trigger receives the record's key, not the instance.
            var delete = new RecordingTrigger { TriggerAction = TriggerAction.AfterDelete, TriggerType = typeof(Person) };
            Db.Triggers.AddRange(new[] { insert, update, delete });

            var alice = SavePeople("Alice")[0];
            Db.Save(new Note { Title = "N" });
            Db.Save(alice);
            Db.Delete(alice);
            Db.Pack();

            Assert.Single(insert.Seen);
            Assert.Same(alice, update.Seen.Single());
            Assert.Equal(new object[] { alice.Id }, delete.Seen);
        }

        [Fact]
        public void ConstraintsAreAppliedBeforeSaving()
        {
            // Both failures are reported in one message: UserName by its caption and Code by its
            // name. The failed save writes no row.
            var error = Assert.Throws<NinjaDbProException>(() => Db.Save(new Account { Code = "123456" }));
            Assert.Contains("User name", error.Message);
            Assert.Contains("Code", error.Message);
            Assert.Equal(0, Db.RowCount<Account>());

            var saved = Db.Save(new Account { UserName = "bob", Code = "12345" });
            // Plan was left null and is stored as its default value.
            Assert.Equal("basic", Db.Load<Account>(saved.Id).Plan);

            // A child is checked too when the root has an IsDirty flag.
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Chore { IsDirty = true, Helpers = new List<Account> { new Account() } }));
            // The Chore's child Account has no UserName. The refused save adds no Account row.
            Assert.Equal(1, Db.RowCount<Account>());
        }
    }

    public class DataFormatAndCacheTests : DatabaseTest
    {
        [Theory]
        [InlineData(EncodingFormat.Encrypted)]
        [InlineData(EncodingFormat.Compressed)]
        [InlineData(EncodingFormat.EncryptedAndCompressed)]
        public void EncodedRecordsRoundTripAndHideTheirText(EncodingFormat format)
        {
            // The format and password are set before the record is saved. After the reopen, the
            // password is set again on the new instance before loading.
            Db.DataFormat = format;
            Db.EncryptionPassword = "secret";
            var person = Db.Save(new Person { Name = new string('z', 200) });
            Reopen();
            Db.EncryptionPassword = "secret";

            Assert.Equal(200, Db.Load<Person>(person.Id).Name.Length);
            Db.CloseDatabase();
            // The raw bytes of every database file must not contain a run of ten 'z' characters
            // from the stored name.
            var bytes = Directory.GetFiles(Folder).SelectMany(File.ReadAllBytes).ToArray();
            Assert.DoesNotContain("zzzzzzzzzz", System.Text.Encoding.UTF8.GetString(bytes));
        }

        [Fact]
        public void CacheServesRecordsOnlyUpToItsSize()
        {
            Db.MaxCacheSize = 1000000;
            var alice = SavePeople("Alice")[0];
            // With the cache on, each load still returns a separate object.
            Assert.NotSame(Db.Load<Person>(alice.Id), Db.Load<Person>(alice.Id));

            alice.Name = "Alicia";
            Db.Save(alice);
            // The update must replace what the cache holds, or this load would return the old
            // name.
            Assert.Equal("Alicia", Db.Load<Person>(alice.Id).Name);
        }
    }

    public class IsolatedStorageTests
    {
        [Fact]
        public void DefaultStorageIsIsolatedStorage()
        {
            // The random name is used as both the folder and the database name.
            var name = "Iso" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // This constructor sets no Storage, so isolated storage is used by default.
            using (var db = new NinjaDbPro(name, name))
            {
                Assert.IsType<IsolatedStorageDatabase>(db.Storage);
                db.OpenDatabase();
                var id = db.Save(new Person { Name = "Iso" }).Id;
                db.CloseDatabase();
                db.OpenDatabase();
                Assert.Equal("Iso", db.Load<Person>(id).Name);
                db.CloseDatabase();
                db.DeleteEntireDatabase();
                // The database's folder is removed after its files are deleted.
                db.Storage.DeleteDirectory(name);
            }
        }
    }
}
