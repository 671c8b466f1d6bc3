/*
 * Exercises GenericTypeManager against the database shared through the "Database" collection
 * fixture. The tests cover one manager per store id, registering enums and types, adding objects
 * with required, reference, enum, scalar and collection values, LINQ queries over GetInstances,
 * and Update and Delete. Most tests take a manager for a new Guid store id, so their registrations
 * and rows belong to a store no other test uses. In the nested classes, AttributeTypeCode names
 * either a base type code such as "string" or "int", or the code of another generic type or enum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melreza.Common.Data.Models;
using Melreza.Common.Generic.Runtime;
using Melreza.Common.Managers;
using Xunit;

namespace Melreza.Common.Generic.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Database" collection one shared DatabaseFixture, and does
    /// not run tests of that collection in parallel with each other.
    /// </summary>
    [Collection("Database")]
    public class ManagerTests
    {
        [GenericEnum("ManagerTests.Status")]
        public enum Status { Draft = 1, Published = 2 }

        [GenericType("ManagerTests.Author")]
        public class Author : GenericObject
        {
            [GenericAttribute("ManagerTests.AuthorName", AttributeTypeCode = "string", IsRequired = true)]
            public string Name { get; set; }
        }

        [GenericType("ManagerTests.Book")]
        public class Book : GenericObject
        {
            /// <summary>
            /// The type code is the GenericEnum code of Status, so the value is stored as a link to
            /// an enum value row, as the Add test checks.
            /// </summary>
            [GenericAttribute("ManagerTests.BookStatus", AttributeTypeCode = "ManagerTests.Status")]
            public Status Status { get; set; }

            /// <summary>
            /// The type code names the Author generic type, so the stored value is another
            /// instance's Id; the Author has to be added and given its Id before the Book is added.
            /// </summary>
            [GenericAttribute("ManagerTests.BookAuthor", AttributeTypeCode = "ManagerTests.Author")]
            public Author Author { get; set; }
        }

        [GenericType("ManagerTests.Review")]
        public class Review : GenericObject
        {
            [GenericAttribute("ManagerTests.ReviewAuthor", AttributeTypeCode = "ManagerTests.Author")]
            public Author Author { get; set; }
        }

        [GenericType("ManagerTests.Article")]
        public class Article : GenericObject
        {
            [GenericAttribute("ManagerTests.Title", AttributeTypeCode = "string", IsRequired = true)]
            public string Title { get; set; }
            [GenericAttribute("ManagerTests.Views", AttributeTypeCode = "int")]
            public int Views { get; set; }
            [GenericAttribute("ManagerTests.Price", AttributeTypeCode = "decimal")]
            public decimal Price { get; set; }
            [GenericAttribute("ManagerTests.Online", AttributeTypeCode = "boolean")]
            public bool Online { get; set; }
            [GenericAttribute("ManagerTests.Date", AttributeTypeCode = "datetime")]
            public DateTime Date { get; set; }
            [GenericAttribute("ManagerTests.Reference", AttributeTypeCode = "guid")]
            public Guid Reference { get; set; }
            /// <summary>
            /// IsExternalId marks a Guid that points outside the generic model; the query test only
            /// checks that it reads back unchanged.
            /// </summary>
            [GenericAttribute("ManagerTests.ProductId", AttributeTypeCode = "guid", IsExternalId = true)]
            public Guid ProductId { get; set; }
            /// <summary>
            /// MaxItemsInCollection = 2 is why adding an Article with three Scores is refused.
            /// </summary>
            [GenericAttribute("ManagerTests.Scores", AttributeTypeCode = "int", IsCollection = true, MaxItemsInCollection = 2)]
            public IEnumerable<int> Scores { get; set; }
        }

        [GenericType("ManagerTests.Note")]
        public class Note : GenericObject
        {
            [GenericAttribute("ManagerTests.NoteText", AttributeTypeCode = "string")]
            public string Text { get; set; }
        }

        public class NotGeneric
        {
        }

        private readonly DatabaseFixture _fixture;

        public ManagerTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ThereIsOneManagerPerStore()
        {
            // Any manager handed out by GetInstance is afterwards listed by GetInstances,
            // including the one for the fixture's seeded store.
            var existing = GenericTypeManager.GetInstance(_fixture.StoreId);
            Assert.Contains(existing, GenericTypeManager.GetInstances());

            var storeId = Guid.NewGuid();
            var created = GenericTypeManager.GetInstance(storeId);
            Assert.NotSame(existing, created);
            // A second call with the same id returns the very same object, not a new manager.
            Assert.Same(created, GenericTypeManager.GetInstance(storeId));
            Assert.Contains(created, GenericTypeManager.GetInstances());

            // Concurrent first calls for one new store get the same manager.
            var concurrentId = Guid.NewGuid();
            // The barrier holds all four tasks until each one arrives, so their first GetInstance
            // calls for concurrentId overlap. LongRunning asks for a dedicated thread per task, so
            // all four can be waiting at the barrier at once.
            var start = new Barrier(4);
            var managers = await Task.WhenAll(Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                return GenericTypeManager.GetInstance(concurrentId);
            }, TaskCreationOptions.LongRunning)));
            // All four results being the same object as managers[0] means only one manager was
            // created for the id, despite the race.
            Assert.All(managers, m => Assert.Same(managers[0], m));
        }

        [Fact]
        public void AddStoresEnumAndReferenceValuesAndRefusesAMissingRequiredValue()
        {
            var storeId = Guid.NewGuid();
            var manager = GenericTypeManager.GetInstance(storeId);
            // Status and Author are registered before Book, whose attribute type codes name them.
            manager.RegisterEnum<Status>();
            manager.RegisterType<Author>();
            manager.RegisterType<Book>();
            // Another store registers the same types for itself and adds objects of them.
            var other = GenericTypeManager.GetInstance(Guid.NewGuid());
            other.RegisterEnum<Status>();
            other.RegisterType<Author>();
            other.RegisterType<Book>();
            var otherAuthor = new Author { Name = "Zola" };
            // The Id returned by Add is put back on the object, so the Book that references this
            // author can store that Id.
            otherAuthor.Id = other.Add(otherAuthor);
            other.Add(new Book { Status = Status.Draft, Author = otherAuthor });

            var author = new Author { Name = "Hugo" };
            author.Id = manager.Add(author);
            var bookId = manager.Add(new Book { Status = Status.Published, Author = author });
            // Review is registered after objects of other types already exist in this store.
            manager.RegisterType<Review>();
            manager.Add(new Review { Author = author });
            // This Review has no Author; the reference attribute is optional and reads back as
            // null.
            manager.Add(new Review());
            var reviews = manager.GetInstances<Review>().ToList();
            Assert.Equal(author.Id, reviews.Single(r => r.Author != null).Author.Id);
            Assert.Single(reviews, r => r.Author == null);

            using (var entities = new GenericEntities())
            {
                // Two Author type rows exist, one per store, which shows that registration is kept
                // per store id and not shared.
                Assert.Equal(2, entities.GenericTypes.Count(t => t.Code == "ManagerTests.Author"));
                // Status is picked by code and this store's id; its two enum value rows come from
                // Draft and Published.
                var statusId = entities.GenericTypes.Single(t => t.Code == "ManagerTests.Status" && t.StoreId == storeId).GenericTypeId;
                Assert.Equal(2, entities.GenericEnumValues.Count(v => v.GenericTypeId == statusId));
                // The Book's two values are two GenericAttributeValues rows keyed by the instance
                // id. One holds the Author's id in GenericTypeInstanceIdValue, and the other holds
                // the id of an enum value row.
                var values = entities.GenericAttributeValues.Where(v => v.GenericTypeInstanceId == bookId).ToList();
                Assert.Equal(2, values.Count);
                Assert.Contains(values, v => v.GenericTypeInstanceIdValue == author.Id);
                var enumValueId = values.Single(v => v.GenericEnumValueIdValue != null).GenericEnumValueIdValue;
                // That enum value row holds Published's numeric value 2, stored as a long.
                Assert.Equal(2L, entities.GenericEnumValues.Single(v => v.GenericEnumValueId == enumValueId).Value);
            }

            // Name is required, so Add throws a plain Exception with this exact message and stores
            // nothing. Only Hugo is then left among this store's Authors.
            var refused = Assert.Throws<Exception>(() => manager.Add(new Author()));
            Assert.Equal("Requiered property Name is null.", refused.Message);
            Assert.Single(manager.GetInstances<Author>().ToList());
        }

        [Fact]
        public void QueriesReadTheObjectsBack()
        {
            var manager = GenericTypeManager.GetInstance(Guid.NewGuid());
            manager.RegisterType<Article>();
            // Article i gets Views 10i, Price i + 0.25, Online unless i is 2, and Date that is
            // date plus i days. Its Reference is a Guid with first field i, and Scores are null
            // for 3 and otherwise {i, 2i}. They are added in the order 3, 1, 2, so ordered results
            // can't come from insertion order.
            var date = new DateTime(2024, 5, 6, 7, 8, 9);
            var productId = Guid.NewGuid();
            foreach (var i in new[] { 3, 1, 2 })
            {
                manager.Add(new Article
                {
                    Title = "Article " + i, Views = i * 10, Price = i + 0.25m, Online = i != 2, Date = date.AddDays(i),
                    Reference = new Guid(i, 0, 0, new byte[8]), ProductId = productId, Scores = i == 3 ? null : new[] { i, i * 2 }
                });
            }
            // Three Scores exceed the maximum of 2, so the Article is refused and "Article 4" is
            // never found below.
            var tooMany = Assert.Throws<Exception>(() => manager.Add(new Article { Title = "Article 4", Scores = new[] { 1, 2, 3 } }));
            Assert.Equal("Invalid number of items in collection Scores", tooMany.Message);

            var articles = manager.GetInstances<Article>();
            var second = articles.Single(a => a.Title == "Article 2");
            Assert.Equal(20, second.Views);
            Assert.Equal(2.25m, second.Price);
            Assert.False(second.Online);
            Assert.Equal(date.AddDays(2), second.Date);
            Assert.Equal(new Guid(2, 0, 0, new byte[8]), second.Reference);
            Assert.Equal(productId, second.ProductId);
            Assert.Equal(new[] { 2, 4 }, second.Scores.OrderBy(s => s));
            // Article 3 was added with null Scores but reads back as an empty collection, not
            // null.
            Assert.Empty(articles.Single(a => a.Title == "Article 3").Scores);
            Assert.NotEqual(Guid.Empty, second.Id);

            // Views > 10 matches Article 2 (20) and Article 3 (30).
            Assert.Equal(2, articles.Where(a => a.Views > 10).Count());
            // Articles 1 and 3 are online, and Article 1 has the lower Views, 10.
            Assert.Equal("Article 1", articles.Where(a => a.Online).OrderBy(a => a.Views).First().Title);
            // Dates of date+3, date+2 and date+1 in descending order give Views 30, 20, 10.
            Assert.Equal(new[] { 30, 20, 10 }, articles.OrderByDescending(a => a.Date).ToList().Select(a => a.Views));
            Assert.Equal("Article 2", articles.Single(a => !a.Online).Title);
            Assert.Null(articles.FirstOrDefault(a => a.Title == "Article 4"));
            Assert.Equal(new[] { "Article 2" }, articles.Where(a => a.Online == false).ToList().Select(a => a.Title));
            // Article 1 falls on 7 May at 07:08:09, and Article 2 on 8 May at 07:08:09, which is
            // after the midnight bound, so only Article 1 matches.
            Assert.Equal(new[] { "Article 1" }, articles.Where(a => a.Date < new DateTime(2024, 5, 8)).ToList().Select(a => a.Title));
            // The non-generic overload returns an untyped result that is enumerated here as
            // Articles.
            Assert.Equal(3, ((IEnumerable)manager.GetInstances(typeof(Article))).Cast<Article>().Count());
            // Casting the query's elements to the base GenericObject is refused with
            // NotSupportedException when the query is enumerated.
            Assert.Throws<NotSupportedException>(() => articles.Cast<GenericObject>().ToList());

            // A type without a GenericType marker is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => manager.GetInstances(typeof(NotGeneric)));
            manager.UnregisterType<Article>();
            // The articles query was built before unregistering but only runs now, and enumerating
            // it fails because Article is no longer registered.
            Assert.Throws<KeyNotFoundException>(() => articles.ToList());
        }

        [Fact]
        public void UpdateAndDeleteChangeTheStoredObject()
        {
            var manager = GenericTypeManager.GetInstance(Guid.NewGuid());
            manager.RegisterType<Note>();
            var note = new Note { Text = "first" };
            note.Id = manager.Add(note);
            var other = new Note { Text = "other" };
            other.Id = manager.Add(other);

            // Update takes the property name, not the attribute code, along with the new value.
            manager.Update(note, "Text", "second");
            var id = note.Id;
            Assert.Equal("second", manager.GetInstances<Note>().Single(n => n.Id == id).Text);

            manager.Delete(note);
            // Delete removes only the given note, and the other note is still read back.
            Assert.Equal(new[] { "other" }, manager.GetInstances<Note>().ToList().Select(n => n.Text));
        }
    }
}
