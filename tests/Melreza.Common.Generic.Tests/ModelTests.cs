/*
 * Uses GenericEntities directly to check the seeded base types, and that a GenericType saved with
 * a localization through one context reads back through another. The reloaded entities should have
 * both ends linked and their change trackers Unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using Melreza.Common.Data.Entities;
using Melreza.Common.Data.Models;
using Xunit;

namespace Melreza.Common.Generic.Tests
{
    [Collection("Database")]
    public class ModelTests
    {
        [Fact]
        public void SeededBaseTypesAndSavedLocalizationReadBack()
        {
            var id = Guid.NewGuid();
            using (var entities = new GenericEntities())
            {
                // The exact sorted list of six codes means any extra IsBaseType row would fail the
                // test.
                var codes = entities.GenericTypes.Where(t => t.IsBaseType).Select(t => t.Code).OrderBy(c => c).ToList();
                Assert.Equal(new[] { "boolean", "datetime", "decimal", "guid", "int", "string" }, codes);

                var type = new GenericType { GenericTypeId = id, Code = "ModelTests.Type" };
                // The localization is only added to the new type's collection; the relationship is
                // saved with the type.
                type.Localizations.Add(new GenericTypeLocalized { CultureId = CultureInfo.InvariantCulture.LCID, Name = "Type", Description = "A type" });
                entities.GenericTypes.AddObject(type);
                entities.SaveChanges();
            }
            using (var entities = new GenericEntities())
            {
                // A second context is used so the rows are read from the database, not from the
                // first context; Include loads the localizations together with the type.
                var type = entities.GenericTypes.Include("Localizations").Single(t => t.GenericTypeId == id);
                var localized = Assert.Single(type.Localizations);
                Assert.Equal("Type", localized.Name);
                // Loading fixes up the back reference, so the localization points to the same
                // GenericType object.
                Assert.Same(type, localized.GenericType);
                // Entities built by a query start out as Unchanged.
                Assert.Equal(ObjectState.Unchanged, type.ChangeTracker.State);
                Assert.Equal(ObjectState.Unchanged, localized.ChangeTracker.State);
            }
        }
    }
}
