/*
 * Tests BaseSQLiteDataService over two GeneratedObject types, whose static Column descriptors tie
 * a column name and type to getter and setter lambdas. Item, at schema version 2, keys on Name;
 * OldItem, at version 1, is stored under the same table name "Item", which lets the upgrade fact
 * move rows from one version to the next. Each fact opens a fresh database file in its own new
 * folder. Between them they check saving by ID or by logical key, paged and filtered reads, batch
 * update and delete, upgrade, disposal, and a file that is not a database.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore;
using CrossPlatformRuntime.DataStore.Sqlite;
using CrossPlatformRuntime.DataStore.Sqlite.Interop;
using Xunit;

namespace MySites.Tests
{
    /// <summary>
    /// Stored in Item's Shade column; Light is the default an item gets when no value is set.
    /// </summary>
    public enum Shade { Light, Dark }

    /// <summary>
    /// Both types use table name "Item", so this version number is what sets their stored tables
    /// apart.
    /// </summary>
    [SchemaVersion(2)]
    public class Item : GeneratedObject
    {
        /// <summary>
        /// Marking Name as a logical-key component lets a LogicalKey save find the row by name:
        /// saving a new "b" replaces the stored "b".
        /// </summary>
        public static readonly Column<Item> Name = new Column<Item>("Name", typeof(string), null, i => i.NameValue, (i, v) => i.NameValue = (string)v) { IsLogicalKeyComponent = true };
        public static readonly Column<Item> Count = new Column<Item>("Count", typeof(int), null, i => i.CountValue, (i, v) => i.CountValue = (int)v);
        public static readonly Column<Item> Note = new Column<Item>("Note", typeof(string), null, i => i.NoteValue, (i, v) => i.NoteValue = (string)v);
        public static readonly Column<Item> Shade = new Column<Item>("Shade", typeof(Shade), null, i => i.ShadeValue, (i, v) => i.ShadeValue = (Shade)v);
        /// <summary>
        /// The column name WhenTicks differs from the property's name; the save fact checks that
        /// the DateTime reads back unchanged.
        /// </summary>
        public static readonly Column<Item> When = new Column<Item>("WhenTicks", typeof(DateTime), null, i => i.WhenValue, (i, v) => i.WhenValue = (DateTime)v);
        public static readonly Column<Item> Done = new Column<Item>("Done", typeof(bool), null, i => i.DoneValue, (i, v) => i.DoneValue = (bool)v);

        public string NameValue { get; set; }
        public int CountValue { get; set; }
        public string NoteValue { get; set; }
        public Shade ShadeValue { get; set; }
        public DateTime WhenValue { get; set; }
        public bool DoneValue { get; set; }

        public override Column[] Columns
        {
            // The base class's columns come first, then these six in the order listed.
            get { return base.Columns.Concat(new Column[] { Name, Count, Note, Shade, When, Done }).ToArray(); }
        }
    }

    [SchemaVersion(1)]
    public class OldItem : GeneratedObject
    {
        public static readonly Column<OldItem> Title = new Column<OldItem>("Title", typeof(string), null, i => i.TitleValue, (i, v) => i.TitleValue = (string)v);
        /// <summary>
        /// Amount is a long here but Count is an int in Item, so the upgrade converts it with the
        /// convert callback.
        /// </summary>
        public static readonly Column<OldItem> Amount = new Column<OldItem>("Amount", typeof(long), null, i => i.AmountValue, (i, v) => i.AmountValue = (long)v);

        public string TitleValue { get; set; }
        public long AmountValue { get; set; }

        public override Column[] Columns
        {
            get { return base.Columns.Concat(new Column[] { Title, Amount }).ToArray(); }
        }
    }

    public class DataStoreTests
    {
        /// <summary>
        /// A new instance per fact means a new folder, so no database file exists when the fact
        /// starts.
        /// </summary>
        private readonly string path = Path.Combine(Directory.CreateDirectory(TestApp.NewFolder()).FullName, "store.db");

        private static Item New(string name, int count, string note = null)
        {
            return new Item { NameValue = name, CountValue = count, NoteValue = note };
        }

        private static async Task<string[]> Names(BaseSQLiteDataService<Item> store, params Filter[] filters)
        {
            // Sort(column, true) is ascending: the read fact's false gives descending order. Names
            // reads the first page of up to 100 rows.
            var page = await store.ReadAsync(null, filters, new[] { new Sort(Item.Name, true) }, 1, 100);
            return page.Results.Select(i => i.NameValue).ToArray();
        }

        [Fact]
        public async Task Save_InsertsNew_UpdatesById_AndByLogicalKey()
        {
            using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
            {
                var when = new DateTime(2026, 12, 1, 8, 30, 0);
                var a = New("a", 1);
                a.ShadeValue = Shade.Dark;
                a.WhenValue = when;
                a.DoneValue = true;
                await store.SaveAsync(new[] { a, New("b", 2) }, SaveIdentificationMethod.ID);
                // Saving by ID assigns an ID to a new item, so it is above zero afterwards.
                Assert.True(a.ID > 0);

                a.CountValue = 10;
                await store.SaveAsync(new[] { a }, SaveIdentificationMethod.ID);
                await store.SaveAsync(new[] { New("b", 20, "by key") }, SaveIdentificationMethod.LogicalKey);
                // The batch with a null entry completes without throwing. The expected rows below
                // still show a with count 10 and its first ID.
                await store.SaveAsync(new[] { New("a", 99), null }, SaveIdentificationMethod.LogicalKey);

                var all = (await store.ReadAsync(null, null, null, 1, 10)).Results;
                // b's note comes from the key save, while its Shade and Done read as the defaults
                // Light and False; a's missing note prints empty.
                Assert.Equal(new[] { "a:10::Dark:True", "b:20:by key:Light:False" }, all.Select(i => i.NameValue + ":" + i.CountValue + ":" + i.NoteValue + ":" + i.ShadeValue + ":" + i.DoneValue));
                Assert.Equal(when, all[0].WhenValue);
                Assert.Equal(a.ID, all[0].ID);
            }
        }

        [Fact]
        public async Task Read_GivesAPageOfChosenFields_FilteredAndSorted_WithTheTotalCount()
        {
            using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
            {
                await store.SaveAsync(Enumerable.Range(1, 7).Select(n => New("n" + n, n, "note" + n)).ToArray(), SaveIdentificationMethod.ID);

                // Counts above 2 are 3 to 7, five rows. Descending they are 7, 6 | 5, 4 | 3, so
                // page 2 of size 2 holds n5 and n4, and TotalCount stays 5.
                var page = await store.ReadAsync(new Column[] { Item.Name }, new[] { Filter.GreaterThan(Item.Count, 2) }, new[] { new Sort(Item.Count, false) }, 2, 2);

                Assert.Equal(5, page.TotalCount);
                Assert.Equal(new[] { "n5", "n4" }, page.Results.Select(i => i.NameValue));
                Assert.Equal(new[] { 5, 4 }, page.Results.Select(i => i.CountValue));
                // Only Name was chosen, yet Count still reads 5 and 4 while Note stays null.
                Assert.All(page.Results, i => Assert.Null(i.NoteValue));
            }
        }

        [Fact]
        public async Task Filters_CompareWithNullAsIs_TestMembership_AndFindText()
        {
            using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
            {
                await store.SaveAsync(new[] { New("Apple", 1, "x"), New("banana", 2), New("Cherry", 3, "y") }, SaveIdentificationMethod.ID);

                // Equal with a null value matches rows whose note is null, and NotEqual with null
                // matches the rest.
                Assert.Equal(new[] { "banana" }, await Names(store, Filter.Equal<string>(Item.Note, null)));
                Assert.Equal(new[] { "Apple", "Cherry" }, await Names(store, Filter.NotEqual<string>(Item.Note, null)));
                Assert.Equal(new[] { "Apple", "banana" }, await Names(store, Filter.LessThanEqual(Item.Count, 2)));
                Assert.Equal(new[] { "Apple", "Cherry" }, await Names(store, Filter.NotEqual(Item.Count, 2)));
                // Several filters must all hold: count at least 3 and below 4 leaves only Cherry.
                Assert.Equal(new[] { "Cherry" }, await Names(store, Filter.GreaterThanEqual(Item.Count, 3), Filter.LessThan(Item.Count, 4)));
                Assert.Equal(new[] { "Apple", "Cherry" }, await Names(store, Filter.In(Item.Count, new[] { 1, 3 })));
                // In with an empty list matches no row.
                Assert.Empty(await Names(store, Filter.In(Item.Count, new int[0])));
                Assert.Equal(new[] { "banana" }, await Names(store, Filter.NotIn(Item.Name, new[] { "Apple", "Cherry" })));
                Assert.Equal(new[] { "banana" }, await Names(store, Filter.Contains(Item.Name, "an")));
                // Contains matches case-sensitively: "APP" finds nothing, while the IgnoreCase
                // form finds Apple.
                Assert.Empty(await Names(store, Filter.Contains(Item.Name, "APP")));
                Assert.Equal(new[] { "Apple" }, await Names(store, Filter.ContainsIgnoreCase(Item.Name, "APP")));
                Assert.Equal(new[] { "Apple", "banana" }, await Names(store, Filter.DoesNotContain(Item.Name, "C")));
                // "P" in any case drops Apple and "c" drops Cherry, which leaves banana.
                Assert.Equal(new[] { "banana" }, await Names(store, Filter.DoesNotContainIgnoreCase(Item.Name, "P"), Filter.DoesNotContainIgnoreCase(Item.Name, "c")));
            }
        }

        [Fact]
        public async Task UpdateAndDelete_ActOnTheFilteredRows_AndReturnTheirCount()
        {
            using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
            {
                await store.SaveAsync(new[] { New("a", 1), New("b", 2), New("c", 3) }, SaveIdentificationMethod.ID);

                // Two rows have counts above 1, so 2 rows are updated, and the bool column then
                // matches true.
                Assert.Equal(2, await store.UpdateAsync(new[] { Filter.GreaterThan(Item.Count, 1) }, new[] { new UpdateFieldValue(Item.Note, "big"), new UpdateFieldValue(Item.Done, true) }));
                Assert.Equal(new[] { "b", "c" }, await Names(store, Filter.Equal(Item.Note, "big"), Filter.Equal(Item.Done, true)));
                // Naming one column twice in a single update gives an ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => store.UpdateAsync(null, new[] { new UpdateFieldValue(Item.Note, "x"), new UpdateFieldValue(Item.Note, "y") }));

                // "z" matches no row, so only a and c are deleted and the count is 2.
                Assert.Equal(2, await store.DeleteAsync(new[] { Filter.In(Item.Name, new[] { "a", "c", "z" }) }));
                Assert.Equal(new[] { "b" }, await Names(store));
            }
        }

        [Fact]
        public async Task Upgrade_ConvertsTheOldTablesRows_AndDropsIt()
        {
            using (var old = new BaseSQLiteDataService<OldItem>(path, "Item"))
            {
                await old.SaveAsync(new[] { new OldItem { TitleValue = "kept", AmountValue = 7 }, new OldItem { TitleValue = "b", AmountValue = 1 } }, SaveIdentificationMethod.ID);
            }
            using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
            {
                await store.SaveAsync(new[] { New("b", 100) }, SaveIdentificationMethod.ID);

                // Rows of version 1 are turned into Items. "title" is read in lower case against
                // the column Title, and Amount is converted from long to int. The upgraded b
                // replaces the b saved with count 100, as the single "b:1:upgraded" expected below
                // shows.
                await store.UpgradeAsync(1, (row, convert) => New((string)row["title"], (int)convert(row["Amount"], typeof(int)), "upgraded"));

                var all = (await store.ReadAsync(null, null, new[] { new Sort(Item.Name, true) }, 1, 10)).Results;
                Assert.Equal(new[] { "b:1:upgraded", "kept:7:upgraded" }, all.Select(i => i.NameValue + ":" + i.CountValue + ":" + i.NoteValue));
            }
            var connection = new SQLiteConnection(path);
            connection.Open();
            // Afterwards the version-1 table, which this query looks for as Itemv1, must no longer
            // exist.
            Assert.Equal(0, connection.GetCommand("SELECT COUNT(*) FROM sqlite_master WHERE name = 'Itemv1'").ExecuteScalar<int>());
            connection.Dispose();

            // The dropped table is built again when the old version is used once more.
            using (var old = new BaseSQLiteDataService<OldItem>(path, "Item"))
            {
                await old.SaveAsync(new[] { new OldItem { TitleValue = "again" } }, SaveIdentificationMethod.ID);
                // The count is 1 because the rebuilt table starts empty; the rows saved before the
                // upgrade are gone.
                Assert.Equal(1, (await old.ReadAsync(null, null, null, 1, 10)).TotalCount);
            }
        }

        [Fact]
        public async Task Dispose_ClosesTheDatabase()
        {
            var store = new BaseSQLiteDataService<Item>(path, "Item");
            await store.SaveAsync(new[] { New("a", 1) }, SaveIdentificationMethod.ID);
            store.Dispose();

            // Any call after Dispose fails with ObjectDisposedException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => store.ReadAsync(null, null, null, 1, 10));
        }

        [Fact]
        public void AFileThatIsNoDatabase_FailsEachCall_AndStillCloses()
        {
            // 200 'x' characters are not a SQLite file, so each call must fail with
            // SQLiteException.
            File.WriteAllText(path, new string('x', 200));
            var calls = Task.Run(async () =>
            {
                using (var store = new BaseSQLiteDataService<Item>(path, "Item"))
                {
                    await Assert.ThrowsAsync<SQLiteException>(() => store.ReadAsync(null, null, null, 1, 10));
                    await Assert.ThrowsAsync<SQLiteException>(() => store.SaveAsync(new[] { New("a", 1) }, SaveIdentificationMethod.ID));
                }
            });
            // The calls run on another task with a ten-second limit, so a call that hangs fails
            // the fact instead of blocking the run.
            Assert.True(calls.Wait(TimeSpan.FromSeconds(10)), "A call waits for a transaction that failed to start.");
        }
    }
}
