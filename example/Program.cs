/*
 * Runs the generic type manager end to end against a database. It installs an Entity Framework
 * configuration, prepares the GenericEntities database from a SQL model script, saves a new store
 * and gets the manager for that store's id. Genre and Book are registered from their attributes.
 * Three books are then added, and one query is filtered, counted and ordered, and read again after
 * an update and after a delete. The last step adds a book with no title and prints the message of
 * any exception Add throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Melreza.Common.Generic;
using Melreza.Common.Generic.Runtime;
using Melreza.Common.Managers;
using Melreza.WebStore.Data.Entities;
using SqlServerStandIn;

namespace Example
{
    [GenericEnum("Example.Genre")]
    public enum Genre { Novel = 1, Essay = 2 }

    [GenericType("Example.Book")]
    public class Book : GenericObject
    {
        [GenericAttribute("Example.Title", AttributeTypeCode = "string", IsRequired = true)]
        public string Title { get; set; }

        [GenericAttribute("Example.Pages", AttributeTypeCode = "int")]
        public int Pages { get; set; }

        [GenericAttribute("Example.Price", AttributeTypeCode = "decimal")]
        public decimal Price { get; set; }

        [GenericAttribute("Example.Available", AttributeTypeCode = "boolean")]
        public bool Available { get; set; }
    }

    /// <summary>
    /// Stores books in a new web store on the SQL Server stand-in, and prints what each step reads
    /// back from the database.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Entity Framework takes its configuration only before any context, such as
            // WebStoreEntities, is first used, so this call comes first.
            DbConfiguration.SetConfiguration(new StandInConfiguration());
            StandInDatabase.Prepare("GenericEntities", Path.Combine(AppContext.BaseDirectory, "Data", "Models", "GenericModel.sql"));
            var storeId = Guid.NewGuid();
            using (var webStore = new WebStoreEntities())
            {
                // The store row is saved and its context disposed before
                // GenericTypeManager.GetInstance is called with the same id.
                webStore.Stores.AddObject(new Store { StoreId = storeId });
                webStore.SaveChanges();
            }

            var manager = GenericTypeManager.GetInstance(storeId);
            manager.RegisterEnum<Genre>();
            manager.RegisterType<Book>();
            Console.WriteLine("Registered: {0} ({1}), {2}", manager.TypeDescriptors[typeof(Book)].Code,
                string.Join(", ", manager.TypeDescriptors[typeof(Book)].Attributes.Select(a => a.Code)), manager.EnumDescriptors[typeof(Genre)].Code);

            var books = new[]
            {
                new Book { Title = "Les Misérables", Pages = 1463, Price = 12.50m, Available = true },
                new Book { Title = "Candide", Pages = 144, Price = 4.90m, Available = true },
                new Book { Title = "Germinal", Pages = 592, Price = 8.20m, Available = false },
            };
            foreach (var book in books)
            {
                // The value Add returns is kept in Id, and the Single lookup after the update
                // compares against it.
                book.Id = manager.Add(book);
            }
            Print("Added", manager.GetInstances<Book>().ToList());

            // This one query object is enumerated again at each later step, including after the
            // update and the delete.
            var query = manager.GetInstances<Book>();
            // For the three books added here, the 1463 and 592 page books pass this filter, two
            // books are available, and ordering by price gives 4.90, 8.20, 12.50.
            Print("Pages > 500", query.Where(b => b.Pages > 500).ToList());
            Console.WriteLine("Count of available books: {0}", query.Where(b => b.Available).Count());
            Print("Ordered by price", query.OrderBy(b => b.Price).ToList());

            // The property is named by string, and 5.50m matches the decimal type of Price.
            manager.Update(books[1], "Price", 5.50m);
            var candideId = books[1].Id;
            Print("Candide after the update", new[] { query.Single(b => b.Id == candideId) });

            manager.Delete(books[2]);
            Print("After deleting Germinal", query.OrderBy(b => b.Title).ToList());

            try
            {
                // Title is left null although Book marks it IsRequired; the catch prints the
                // message of whatever Add throws.
                manager.Add(new Book { Pages = 10 });
            }
            catch (Exception e)
            {
                Console.WriteLine("A book without a title is refused: {0}", e.Message);
            }
        }

        private static void Print(string step, IEnumerable<Book> books)
        {
            Console.WriteLine("{0}:", step);
            foreach (var book in books)
            {
                // {2:0.00} prints two decimals, so 12.50m shows as 12.50 and 4.90m as 4.90;
                // CreationDate is never set in Main and comes from GenericObject.
                Console.WriteLine("  {0} | {1} pages | {2:0.00} | available: {3} | created {4:yyyy-MM-dd HH:mm:ss}",
                    book.Title, book.Pages, book.Price, book.Available, book.CreationDate);
            }
        }
    }
}
