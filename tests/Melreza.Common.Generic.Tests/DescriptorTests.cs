/*
 * Checks that TypeDescriptor and EnumDescriptor read the GenericType, GenericAttribute and
 * GenericEnum markers from CLR types, and that a descriptor is refused for a type with a get-only
 * property. Product has two marked properties and one unmarked one. The two enums show a code
 * taken from the marker, or from the bare type name when there is no marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreza.Common.Generic.Runtime;
using Xunit;

namespace Melreza.Common.Generic.Tests
{
    public class DescriptorTests
    {
        [GenericType("DescriptorTests.Product")]
        public class Product : GenericObject
        {
            [GenericAttribute("DescriptorTests.Name", AttributeTypeCode = "string", IsRequired = true, Order = 2)]
            public string Name { get; set; }

            [GenericAttribute("DescriptorTests.Sizes", AttributeTypeCode = "int", IsCollection = true, MaxItemsInCollection = 3)]
            public IEnumerable<int> Sizes { get; set; }

            /// <summary>
            /// Plain has no GenericAttribute, yet the test expects it listed as an attribute whose
            /// code is the property name and whose Order is null.
            /// </summary>
            public int Plain { get; set; }
        }

        [GenericEnum("DescriptorTests.Color")]
        public enum Color { Red = 1, Blue = 2 }

        /// <summary>
        /// Size has no GenericEnum marker, so its descriptor's code is expected to be the simple
        /// name "Size", without the nesting class prefix.
        /// </summary>
        public enum Size { Small }

        /// <summary>
        /// ReadOnlyProduct's only property has a getter but no setter, which the TypeDescriptor
        /// constructor rejects with NotSupportedException.
        /// </summary>
        public class ReadOnlyProduct : GenericObject
        {
            public string Name { get { return "x"; } }
        }

        [Fact]
        public void DescriptorsReadTheGenericAttributes()
        {
            var type = new TypeDescriptor(typeof(Product));
            Assert.Equal("DescriptorTests.Product", type.Code);
            Assert.NotNull(type.GenericTypeAttribute);
            // GenericObject's own Id and dates are not attributes.
            Assert.Equal(new[] { "DescriptorTests.Name", "DescriptorTests.Sizes", "Plain" }, type.Attributes.Select(a => a.Code));

            // Indexing Attributes by position relies on the order asserted just above, which
            // follows property declaration order.
            var name = type.Attributes[0];
            Assert.True(name.IsRequired);
            Assert.Equal(2, name.Order);
            Assert.Equal("string", name.AttributeTypeCode);
            var sizes = type.Attributes[1];
            Assert.True(sizes.IsCollection);
            Assert.Equal(3, sizes.MaxItemsInCollection);
            // PropertyType keeps the declared IEnumerable<int> rather than the element type, even
            // for a collection attribute.
            Assert.Equal(typeof(IEnumerable<int>), sizes.PropertyType);
            // Without the attribute only the code is set.
            Assert.Null(type.Attributes[2].Order);

            Assert.Equal("DescriptorTests.Color", new EnumDescriptor(typeof(Color)).Code);
            Assert.Equal("Size", new EnumDescriptor(typeof(Size)).Code);
        }

        [Fact]
        public void PropertyWithoutSetterIsRefused()
        {
            Assert.Throws<NotSupportedException>(() => new TypeDescriptor(typeof(ReadOnlyProduct)));
        }
    }
}
