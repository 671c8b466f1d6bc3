/*
 * Checks the self-tracking behavior of Culture, GenericTypeLocalized and GenericAttribute: state
 * changes after StartTracking, both ends kept linked on add and remove, key changes refused, and
 * foreign keys kept in ExtendedProperties when a reference isn't loaded. It also checks a graph
 * edited away from any context, round-tripped through DataContractSerializer and saved with
 * ApplyChanges. SeedAndLoadCulture gives each test its own culture and types, loaded by a context
 * that is disposed before the test edits them.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Melreza.Common.Data.Entities;
using Melreza.Common.Data.Models;
using Xunit;

namespace Melreza.Common.Generic.Tests
{
    [Collection("Database")]
    public class SelfTrackingTests
    {
        /// <summary>
        /// Interlocked.Increment gives each call a distinct culture id above this start value, so
        /// the first call gets 5001.
        /// </summary>
        private static int _lastCultureId = 5000;

        /// <summary>
        /// Saves a culture with the localized rows of two new generic types, and returns the culture
        /// loaded back with those rows by a new context.
        /// </summary>
        private static Culture SeedAndLoadCulture()
        {
            var cultureId = Interlocked.Increment(ref _lastCultureId);
            using (var entities = new GenericEntities())
            {
                // ShortName follows the id, for example "c5001" for the first call.
                var culture = new Culture { CultureId = cultureId, ShortName = "c" + cultureId };
                foreach (var name in new[] { "first", "second" })
                {
                    // The code joins the culture id and the name, for example
                    // "SelfTrackingTests.5001first", so codes differ between calls.
                    var type = new GenericType { GenericTypeId = Guid.NewGuid(), Code = "SelfTrackingTests." + cultureId + name };
                    culture.GenericTypeLocalizeds.Add(new GenericTypeLocalized { GenericType = type, Name = name });
                }
                entities.Cultures.AddObject(culture);
                entities.SaveChanges();
            }
            using (var entities = new GenericEntities())
            {
                // Include brings both localized rows, and the entities are returned after their
                // context has been disposed.
                return entities.Cultures.Include("GenericTypeLocalizeds").Single(c => c.CultureId == cultureId);
            }
        }

        [Fact]
        public void TrackingRecordsChangesAndKeepsBothEndsInStep()
        {
            var culture = SeedAndLoadCulture();
            var first = culture.GenericTypeLocalizeds.Single(l => l.Name == "first");
            var second = culture.GenericTypeLocalizeds.Single(l => l.Name == "second");
            Assert.Equal(ObjectState.Unchanged, culture.ChangeTracker.State);
            Assert.Equal(ObjectState.Unchanged, first.ChangeTracker.State);

            // Only the culture tracks here; the added and removed rows get their states through
            // the culture's collection changes.
            culture.StartTracking();
            culture.ShortName = "changed";
            Assert.Equal(ObjectState.Modified, culture.ChangeTracker.State);

            // The new row has no CultureId of its own; adding it to the collection sets its
            // Culture and copies the CultureId.
            var added = new GenericTypeLocalized { GenericTypeId = first.GenericTypeId, Name = "added" };
            culture.GenericTypeLocalizeds.Add(added);
            Assert.Same(culture, added.Culture);
            Assert.Equal(culture.CultureId, added.CultureId);
            Assert.Equal(ObjectState.Added, added.ChangeTracker.State);
            Assert.Contains(added, culture.ChangeTracker.ObjectsAddedToCollectionProperties["GenericTypeLocalizeds"]);

            // Removing the row clears its Culture and marks it Deleted, and the culture records it
            // under the collection's property name.
            culture.GenericTypeLocalizeds.Remove(first);
            Assert.Null(first.Culture);
            Assert.Equal(ObjectState.Deleted, first.ChangeTracker.State);
            Assert.Contains(first, culture.ChangeTracker.ObjectsRemovedFromCollectionProperties["GenericTypeLocalizeds"]);

            // Deleting the culture also deletes and unlinks the remaining rows, so the collection
            // ends up empty, including the row added above.
            culture.MarkAsDeleted();
            Assert.Equal(ObjectState.Deleted, second.ChangeTracker.State);
            Assert.Null(second.Culture);
            Assert.Empty(culture.GenericTypeLocalizeds);
        }

        [Fact]
        public void LoadedRowsKeepTheKeysOfReferencesThatWereNotLoaded()
        {
            var attributeId = Guid.NewGuid();
            using (var entities = new GenericEntities())
            {
                var type = new GenericType { GenericTypeId = Guid.NewGuid(), Code = "SelfTrackingTests.WithAttribute" };
                // AttributeType is the seeded "string" base type, loaded in the same context.
                entities.GenericAttributes.AddObject(new GenericAttribute
                {
                    GenericAttributeId = attributeId, Code = "SelfTrackingTests.Attribute", GenericType = type,
                    AttributeType = entities.GenericTypes.Single(t => t.Code == "string")
                });
                entities.SaveChanges();
            }
            GenericAttribute attribute;
            using (var entities = new GenericEntities())
            {
                // Without Include, AttributeType stays null, but its key is kept in
                // ExtendedProperties under "AttributeType.GenericTypeId". Tracking is still off
                // after loading.
                attribute = entities.GenericAttributes.Single(a => a.GenericAttributeId == attributeId);
                Assert.Equal(ObjectState.Unchanged, attribute.ChangeTracker.State);
                Assert.False(attribute.ChangeTracker.ChangeTrackingEnabled);
                Assert.Null(attribute.AttributeType);
                Assert.Equal(new Guid("00000000-0000-0000-0000-000000000001"), attribute.ChangeTracker.ExtendedProperties["AttributeType.GenericTypeId"]);
            }

            // The attribute moves to a new type and its saved key is pointed at that new type.
            attribute.StartTracking();
            var added = new GenericType { GenericTypeId = Guid.NewGuid(), Code = "SelfTrackingTests.Added" };
            // The attribute now belongs to a new GenericType, which ApplyChanges later inserts
            // together with the attribute.
            attribute.GenericType = added;
            // The old key is saved into OriginalValues and the new type's key is put into
            // ExtendedProperties. ApplyChanges then resolves AttributeType to the added type, as
            // the next assert checks.
            attribute.ChangeTracker.OriginalValues["AttributeType.GenericTypeId"] = attribute.ChangeTracker.ExtendedProperties["AttributeType.GenericTypeId"];
            attribute.ChangeTracker.ExtendedProperties["AttributeType.GenericTypeId"] = added.GenericTypeId;
            using (var entities = new GenericEntities())
            {
                entities.GenericAttributes.ApplyChanges(attribute);
                Assert.Same(added, attribute.AttributeType);
                entities.SaveChanges();
            }
            using (var entities = new GenericEntities())
            {
                // A fresh context confirms that the new AttributeType was written to the database.
                Assert.Equal(added.GenericTypeId, entities.GenericAttributes.Include("AttributeType").Single(a => a.GenericAttributeId == attributeId).AttributeType.GenericTypeId);
            }
        }

        [Fact]
        public void KeyChangeOfATrackedUnchangedEntityIsRefused()
        {
            var culture = SeedAndLoadCulture();
            culture.StartTracking();
            // CultureId is the key, so setting it on a tracked, unchanged culture throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => culture.CultureId = 1);
            var localized = culture.GenericTypeLocalizeds.First();
            localized.StartTracking();
            // Assigning another GenericType to a tracked, unchanged localized row is expected to
            // be refused in the same way as the key change.
            Assert.Throws<InvalidOperationException>(() => localized.GenericType = new GenericType { GenericTypeId = Guid.NewGuid() });
        }

        [Fact]
        public void GraphEditedAwayFromTheContextIsSavedByApplyChanges()
        {
            var culture = SeedAndLoadCulture();
            culture.StartTracking();
            // Each localized row tracks too, so removing "first" records its Deleted state and its
            // original Culture.
            foreach (var localized in culture.GenericTypeLocalizeds)
            {
                localized.StartTracking();
            }
            var first = culture.GenericTypeLocalizeds.Single(l => l.Name == "first");
            culture.ShortName = "edited";
            culture.GenericTypeLocalizeds.Add(new GenericTypeLocalized { GenericTypeId = first.GenericTypeId, Name = "added" });
            culture.GenericTypeLocalizeds.Remove(first);

            // Writing the graph out and reading it back gives a separate copy that carries states,
            // the tracking flag and the removed rows.
            var serializer = new DataContractSerializer(typeof(Culture));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, culture);
            stream.Position = 0;
            var copy = (Culture)serializer.ReadObject(stream);

            Assert.Equal(ObjectState.Modified, copy.ChangeTracker.State);
            Assert.True(copy.ChangeTracker.ChangeTrackingEnabled);
            Assert.Equal(ObjectState.Added, copy.GenericTypeLocalizeds.Single(l => l.Name == "added").ChangeTracker.State);
            // The removed row is no longer in the collection, but the tracker still holds it, and
            // its original Culture is the deserialized copy itself.
            var removed = (GenericTypeLocalized)copy.ChangeTracker.ObjectsRemovedFromCollectionProperties["GenericTypeLocalizeds"].Single();
            Assert.Equal(ObjectState.Deleted, removed.ChangeTracker.State);
            Assert.Same(copy, removed.ChangeTracker.OriginalValues["Culture"]);

            using (var entities = new GenericEntities())
            {
                // ApplyChanges attaches the copied graph to a new context with each entity's
                // tracked state. SaveChanges then updates ShortName, inserts "added" and deletes
                // "first".
                entities.Cultures.ApplyChanges(copy);
                entities.SaveChanges();
            }
            using (var entities = new GenericEntities())
            {
                var saved = entities.Cultures.Include("GenericTypeLocalizeds").Single(c => c.CultureId == culture.CultureId);
                Assert.Equal("edited", saved.ShortName);
                // Only "added" and "second" remain, because "first" was deleted.
                Assert.Equal(new[] { "added", "second" }, saved.GenericTypeLocalizeds.Select(l => l.Name).OrderBy(n => n));
            }
        }
    }
}
