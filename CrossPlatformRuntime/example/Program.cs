/*
 * Runs the SQLite data service end to end on a Book table. It saves two books, sets the pages read
 * of the one titled Emma, deletes the one whose title holds "dun", and prints the table after each
 * step. Every step goes through the same service instance, so each printout shows the result of
 * all the steps before it. The database path comes from the first argument.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore;
using CrossPlatformRuntime.DataStore.Sqlite;

namespace DataStoreExample
{
    /// <summary>
    /// A small data object type: a book with a title and how many pages of it were read.
    /// </summary>
    [SchemaVersion(1)]
    public class Book : GeneratedObject
    {
        /// <summary>
        /// Title is the only column of Book marked as a logical key component, so a save by logical
        /// key finds a book's row by its title.
        /// </summary>
        public static readonly Column<Book> Title = new Column<Book>("Title", typeof(string), null, b => b.TitleValue, (b, v) => b.TitleValue = (string)v) { IsLogicalKeyComponent = true };
        public static readonly Column<Book> PagesRead = new Column<Book>("PagesRead", typeof(int), null, b => b.PagesReadValue, (b, v) => b.PagesReadValue = (int)v);

        public string TitleValue { get; set; }
        public int PagesReadValue { get; set; }

        public override Column[] Columns
        {
            // The base supplies the ID column, so a book has three columns: ID, Title and
            // PagesRead, in that order.
            get { return base.Columns.Concat(new Column[] { Title, PagesRead }).ToArray(); }
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Without an argument, the database file is books.db, resolved against the working
            // directory.
            var path = args.Length > 0 ? args[0] : "books.db";
            using (var books = new BaseSQLiteDataService<Book>(path))
            {
                // Neither book has its ID set, so the save relies on the title key to find any row
                // it replaces.
                await books.SaveAsync(new[] { new Book { TitleValue = "Dune", PagesReadValue = 10 }, new Book { TitleValue = "Emma", PagesReadValue = 0 } }, SaveIdentificationMethod.LogicalKey);
                await Print(books, "saved");

                // The returned count of changed rows is printed with the next listing.
                var updated = await books.UpdateAsync(new[] { Filter.Equal(Book.Title, "Emma") }, new[] { new UpdateFieldValue(Book.PagesRead, 42) });
                await Print(books, "updated " + updated);

                // The match ignores case, so "dun" selects "Dune" but not "Emma".
                var deleted = await books.DeleteAsync(new[] { Filter.ContainsIgnoreCase(Book.Title, "dun") });
                await Print(books, "deleted " + deleted);
            }
        }

        private static async Task Print(BaseSQLiteDataService<Book> books, string what)
        {
            // This reads page 1 with a page size of 10. TotalCount counts every matching book,
            // while Results holds at most the 10 books of that page.
            var page = await books.ReadAsync(null, null, new[] { new Sort(Book.Title, true) }, 1, 10);
            Console.WriteLine("{0}: {1} book(s)", what, page.TotalCount);
            foreach (var book in page.Results)
            {
                Console.WriteLine("  #{0} {1}, {2} pages read", book.ID, book.TitleValue, book.PagesReadValue);
            }
        }
    }
}
