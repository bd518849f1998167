/*
 * Tests for the index features on a fresh file database per test: single-value, unique and
 * composite indexes, full-text search, persistence across reopen, removal and rebuilding, and how
 * indexes follow transactions, deletes, truncation and XML import. Each test builds records, adds
 * or changes indexes, then checks the order and contents that loads and queries return through the
 * index. Many tests reopen the database part-way, so the checks cover what was written to disk and
 * not just what is held in memory. Helpers from DatabaseTest give people ages 20, 21, 22 and so on
 * in the order their names are passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TortaliaSoftware.NinjaDatabasePro.Tests
{
    /// <summary>
    /// Each test starts with an open database in its own temporary folder, which is deleted when
    /// the test is disposed.
    /// </summary>
    public class IndexTests : DatabaseTest
    {
        /// <summary>
        /// A fixed UTC date, used as a key value in the nullable single index and in the composite
        /// index.
        /// </summary>
        private static readonly DateTime Born = new DateTime(2000, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        /// <summary>
        /// Loads every Person through the named index in the given direction and keeps only the
        /// names, so assertions can compare order.
        /// </summary>
        private List<string> NamesBy(string indexName, bool ascending = true)
        {
            return Db.LoadAllByIndex<Person>(indexName, ascending).Select(p => p.Name).ToList();
        }

        [Fact]
        public void SingleIndexQueriesAndLoadsInIndexOrder()
        {
            // Ages are Cy 20, Al 21, Bo 22. Both indexes are added after these rows exist, so they
            // must be built from stored records. "Ab" is saved afterwards, so it must be added to
            // the indexes on insert.
            var people = SavePeople("Cy", "Al", "Bo");
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.NonUnique);
            Db.AddIndex<Person, int>("ByAge", "Age", IndexStyle.NonUnique);
            Db.Save(new Person { Name = "Ab", Age = 21 });

            Assert.True(Db.IndexExists<Person>("ByAge"));
            Assert.IsType<SingleIndex<Person, int>>(Db.GetIndex<Person>("ByAge"));
            Assert.Equal(new[] { "Ab", "Al", "Bo", "Cy" }, NamesBy("ByName"));
            // Descending name order is Cy, Bo, Al, Ab. Page 2 with 2 per page is therefore Al, Ab,
            // which shows that pages are counted from 1.
            Assert.Equal(new[] { "Al", "Ab" }, Db.LoadPageByIndex<Person>("ByName", 2, 2, false).Select(p => p.Name));
            // A query with no key value returns one entry for each record.
            Assert.Equal(4, Db.CreateIndexQuery<Person, int>("ByAge").Count);
            // Al and Ab are the two records aged 21.
            Assert.Equal(new[] { "Al", "Ab" }, Db.CreateIndexQuery<Person, int>("ByAge", 21).Select(r => r.LazyValue.Name));

            // Renaming Cy to Aa must move it in ByName. Deleting Al must remove it from both
            // indexes.
            people[0].Name = "Aa";
            Db.Save(people[0]);
            Db.Delete(people[1]);

            Assert.Equal(new[] { "Aa", "Ab", "Bo" }, NamesBy("ByName"));
            Assert.Equal(new[] { "Ab" }, Db.CreateIndexQuery<Person, int>("ByAge", 21).Select(r => r.LazyValue.Name));
        }

        [Fact]
        public void UniqueIndexRefusesDuplicatesOnAddInsertAndUpdate()
        {
            // The two records are both named Al, with ids 1 and 2. Building a unique index on them
            // fails, and no half-built index is left behind.
            SavePeople("Al", "Al");
            Assert.Throws<NinjaDbProException>(() => Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.Unique));
            Assert.False(Db.IndexExists<Person>("ByName"));

            // Removing id 2 clears the duplicate. ByAge is added before ByName so the refused
            // saves below also show that an index updated earlier is undone.
            Db.Delete<Person>(2);
            Db.AddIndex<Person, int>("ByAge", "Age", IndexStyle.NonUnique);
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.Unique);
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Name = "Al", Age = 50 }));
            // Bo is saved with Age 0. The update then tries to take the name Al, which the unique
            // index already holds.
            var bo = Db.Save(new Person { Name = "Bo" });
            bo.Name = "Al";
            bo.Age = 77;
            Assert.Throws<NinjaDbProException>(() => Db.Save(bo));

            // A refused record is left in none of the indexes, including those updated before the
            // unique one.
            Assert.Equal(2, Db.RowCount<Person>());
            // Age 50 came from the refused insert and 77 from the refused update.
            Assert.Empty(Db.CreateIndexQuery<Person, int>("ByAge", 50));
            Assert.Empty(Db.CreateIndexQuery<Person, int>("ByAge", 77));
            Assert.Equal(new[] { "Al", "Bo" }, NamesBy("ByName"));

            // An update of a record that is not stored is refused before any index changes.
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Id = 99, Name = "Zoe" }));
            Assert.Equal(new[] { "Al", "Bo" }, NamesBy("ByName"));
            var zoe = Db.Save(new Person { Name = "Zoe" });

            // After a key changes, an exact match still gives the record as it is now saved.
            zoe.Name = "Zed";
            Db.Save(zoe);
            Assert.Equal("Zed", Db.CreateIndexQuery<Person, string>("ByName", "Zed").Single().LazyValue.Name);
            // Age is not part of this index, yet the query must still show the saved change. So an
            // index entry cannot return an older copy of the record.
            zoe.Age = 9;
            Db.Save(zoe);
            Assert.Equal(9, Db.CreateIndexQuery<Person, string>("ByName", "Zed").Single().LazyValue.Age);
        }

        [Fact]
        public void SterlingUniqueIndexRefusesADuplicateValue()
        {
            // The third record is deleted so the remaining names are unique before the index is
            // added.
            var people = SavePeople("Al", "Bo", "Al");
            Db.Delete(people[2]);
            // The index object is built by the caller and registered as it is, rather than through
            // the name-and-property overload.
            Db.AddIndex(new SterlingSingleIndex<Person, string> { IndexName = "ByName", PropertyName = "Name", Style = IndexStyle.Unique });

            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Name = "Al" }));
            Assert.Equal(new[] { "Al", "Bo" }, NamesBy("ByName"));
        }

        [Fact]
        public void CompositeIndexQueriesLoadsSortedAndRefusesDuplicates()
        {
            // Ids and keys are 1 = (Bo, 1), 2 = (Al, 2) and 3 = (Al, 1).
            Db.Save(new Person { Name = "Bo", Age = 1 });
            Db.Save(new Person { Name = "Al", Age = 2 });
            Db.Save(new Person { Name = "Al", Age = 1 });
            Db.AddCompositeIndex<Person>("NameAge", new List<string> { "Name", "Age" }, IndexStyle.Unique);

            // A composite query with no values returns every entry.
            Assert.Equal(3, Db.CreateCompositeIndexQuery<Person>("NameAge").Count);
            var match = Db.CreateCompositeIndexQuery<Person>("NameAge", new List<object> { "Al", 2 }).Single();
            Assert.Equal(2, match.PrimaryKey);
            // Indexes holds the key values in the order the properties were listed.
            Assert.Equal(new object[] { "Al", 2 }, match.Indexes);
            // Ascending order sorts by Name, then by Age. (Al, 1) is id 3, (Al, 2) is id 2 and
            // (Bo, 1) is id 1, so the ids come out 3, 2, 1.
            Assert.Equal(new long[] { 3, 2, 1 }, Db.LoadAllByIndex<Person>("NameAge", true).Select(p => p.Id));
            Assert.Equal(new long[] { 1, 2, 3 }, Db.LoadAllByIndex<Person>("NameAge", false).Select(p => p.Id));
            // (Bo, 1) is already taken by id 1.
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Name = "Bo", Age = 1 }));

            // After a key changes, an exact match still gives the record as it is now saved.
            var al = Db.Load<Person>(2);
            al.Age = 5;
            Db.Save(al);
            Assert.Equal("Al", Db.CreateCompositeIndexQuery<Person>("NameAge", new List<object> { "Al", 5 }).Single().LazyValue.Name);
            // Born is not in the composite key, yet the later query must still show it.
            al.Born = Born;
            Db.Save(al);
            Assert.Equal(Born, Db.CreateCompositeIndexQuery<Person>("NameAge", new List<object> { "Al", 5 }).Single().LazyValue.Born);
        }

        [Fact]
        public void CompositeIndexOrdersByTheValuesThemselves()
        {
            Db.Save(new Person { Name = "Oslo", Age = 9 });
            Db.Save(new Person { Name = "Oslo", Age = 10 });
            Db.Save(new Person { Name = "Paris", Age = 30 });
            Db.Save(new Person { Name = "Lima", Age = 45 });
            Db.AddCompositeIndex<Person>("CityAge", new List<string> { "Name", "Age" }, IndexStyle.NonUnique);

            // Ages are compared as numbers, not text. Oslo's 9 comes before its 10, although the
            // text "10" would sort before "9". Lima comes first by name.
            Assert.Equal(new[] { 45, 9, 10, 30 }, Db.LoadAllByIndex<Person>("CityAge", true).Select(p => p.Age));
            Assert.Equal(new[] { 30, 10, 9, 45 }, Db.LoadAllByIndex<Person>("CityAge", false).Select(p => p.Age));
        }

        [Fact]
        public void FullTextIndexSearches()
        {
            // Notes a and b exist before the index is added, so they must be indexed from storage.
            // Note c is indexed on insert, and d has a null Body.
            Db.Save(new Note { Title = "a", Body = "The quick brown fox" });
            Db.Save(new Note { Title = "b", Body = "A lazy dog sleeps" });
            Db.AddFullTextIndex<Note>("Text", "Body");
            Db.Save(new Note { Title = "c", Body = "Quick dog" });
            Db.Save(new Note { Title = "d" });

            Func<List<SingleIndexRecord<Note, string>>, IEnumerable<string>> titles =
                records => records.Select(r => r.LazyValue.Title).OrderBy(t => t);

            // The pattern is case-sensitive, so it matches "The" in a and "Quick" in c.
            Assert.Equal(new[] { "a", "c" }, titles(Db.SearchByRegex<Note>("Text", new Regex("^(The|Quick)"))));
            Assert.Equal(new[] { "a" }, titles(Db.SearchPhrase<Note>("Text", "QUICK brown", true)));
            Assert.Empty(Db.SearchPhrase<Note>("Text", "QUICK brown", false));
            // The keywords may be separated by commas. Only c holds both "dog" and "quick": b
            // lacks quick and a lacks dog.
            Assert.Equal(new[] { "c" }, titles(Db.SearchAllKeywords<Note>("Text", "dog, quick", true)));
            // Any keyword is enough: a has "fox" and b has "lazy". Both are lowercase in the text,
            // so case-sensitive matching still finds them.
            Assert.Equal(new[] { "a", "b" }, titles(Db.SearchAnyKeywords<Note>("Text", "fox lazy", false)));
            // Searching an index name that does not exist throws instead of returning nothing.
            Assert.Throws<NinjaDbProException>(() => Db.SearchPhrase<Note>("Missing", "dog", true));
        }

        [Fact]
        public void IndexesSurviveCloseAndReopen()
        {
            // Cy and Al have no Born value. Bo is the only record with a date.
            SavePeople("Cy", "Al");
            Db.Save(new Person { Name = "Bo", Born = Born });
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.Unique);
            Db.AddIndex<Person, DateTime?>("ByBorn", "Born", IndexStyle.NonUnique);
            Db.AddCompositeIndex<Person>("NameBorn", new List<string> { "Name", "Born" }, IndexStyle.Unique);
            Db.AddFullTextIndex<Note>("Text", "Body");
            Db.Save(new Note { Body = "hello world" });

            Reopen();

            Assert.Equal(new[] { "Al", "Bo", "Cy" }, NamesBy("ByName"));
            // Bo comes first in descending order, so null Born values sort below a date.
            Assert.Equal("Bo", NamesBy("ByBorn", false)[0]);
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Name = "Al" }));
            Assert.Equal("Bo", Db.CreateIndexQuery<Person, DateTime?>("ByBorn", Born).Single().LazyValue.Name);
            Assert.Equal("Bo", Db.CreateCompositeIndexQuery<Person>("NameBorn", new List<object> { "Bo", Born }).Single().LazyValue.Name);
            // A null can be matched as a composite value. Al also has a null Born, but its Name
            // does not match.
            Assert.Equal("Cy", Db.CreateCompositeIndexQuery<Person>("NameBorn", new List<object> { "Cy", null }).Single().LazyValue.Name);
            Assert.Single(Db.SearchAnyKeywords<Note>("Text", "world", false));
            // The schema lists the primary key first, then Person's indexes in the order they were
            // added. The Note index is not included.
            Assert.Equal(new[] { "Id", "ByName", "ByBorn", "NameBorn" }, Db.LoadSchema().Single(t => t.TableType == typeof(Person)).Indexes);
        }

        [Fact]
        public void RemoveIndexAndReIndex()
        {
            SavePeople("Bo", "Al");
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.NonUnique);
            Db.AddIndex<Person, int>("ByAge", "Age", IndexStyle.NonUnique);

            // After removal, the index is gone from existence checks and GetIndex, and loading
            // through it throws.
            Db.RemoveIndex<Person>("ByAge");
            Assert.False(Db.IndexExists<Person>("ByAge"));
            Assert.Null(Db.GetIndex<Person>("ByAge"));
            Assert.Throws<NinjaDbProException>(() => Db.LoadAllByIndex<Person>("ByAge", true));

            // ByName is emptied and then rebuilt from the stored records by ReIndex. The reopen
            // checks that both the rebuild and the removal of ByAge were saved to disk.
            Db.GetIndex<Person>("ByName").Clear();
            Db.ReIndex<Person>();
            Reopen();

            Assert.False(Db.IndexExists<Person>("ByAge"));
            Assert.Equal(new[] { "Al", "Bo" }, NamesBy("ByName"));
        }

        [Fact]
        public void IndexChangesFollowTransactions()
        {
            // The index exists before either transaction, so the rollback must also undo Bo's
            // index entry.
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.Unique);
            Db.BeginTransaction();
            SavePeople("Al");
            Db.CommitTransaction();
            Db.BeginTransaction();
            SavePeople("Bo");
            Db.RollbackTransaction();
            Reopen();

            Assert.Equal(new[] { "Al" }, NamesBy("ByName"));
            // Saving Bo again succeeds under the unique index, which shows the rolled-back entry
            // is gone.
            SavePeople("Bo", "Cy");
            Assert.Equal(new[] { "Al", "Bo", "Cy" }, NamesBy("ByName"));
        }

        [Fact]
        public void DeleteTruncateAndImportKeepTheIndexInStep()
        {
            var people = SavePeople("Al", "Bo", "Cy");
            Db.AddIndex<Person, string>("ByName", "Name", IndexStyle.Unique);
            // The reopen checks that the delete also reached the stored index.
            Db.Delete(people[0]);
            Reopen();
            Assert.Equal(new[] { "Bo", "Cy" }, NamesBy("ByName"));

            var xml = Db.ExportTableToXml<Person>();
            // Truncate must empty the table's indexes as well as its rows.
            Db.Truncate<Person>();
            Assert.Empty(Db.CreateIndexQuery<Person, string>("ByName"));
            // Import must refill the index. The reopen and the refused duplicate "Cy" show it was
            // saved and is still enforced.
            Db.ImportTableFromXml<Person>(xml);
            Reopen();

            Assert.Equal(new[] { "Bo", "Cy" }, NamesBy("ByName"));
            Assert.Throws<NinjaDbProException>(() => Db.Save(new Person { Name = "Cy" }));
        }
    }
}
