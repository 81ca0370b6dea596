/*
 * Checks metadata helpers that give types and members readable texts and make them sortable. The
 * Localize attributes on Settings are read through TypeDescriptor; a key with a text gives that
 * text, and an unknown key comes back unchanged. Enum descriptions use a Description attribute,
 * falling back to the value's name or number. ExpressionComparer sorts an ArrayList by a named
 * property in either direction, including nullable and reference properties with null values. The
 * type extension checks classify numeric types and test casts in one direction.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J14_MetadataTests
    {
        private sealed class Settings
        {
            [LocalizeDisplayName("DataIntervals.DAYS")]
            [LocalizeDescription("Not used")]
            [LocalizeCategory("DataIntervals.TICK")]
            public int Period { get; set; }

            [LocalizeDisplayName("No.Such.Text")]
            public double Price { get; set; }
        }

        private enum Side
        {
            [Description("Buy side")]
            Buy,
            Sell
        }

        private sealed class Row
        {
            public int Number { get; set; }
            public int? Optional { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void J14_LocalizeAttributes_ReadTheirTextsThroughRM()
        {
            // The attributes are read through TypeDescriptor, which is the path a property grid
            // uses.
            var properties = TypeDescriptor.GetProperties(typeof(Settings));

            Assert.Equal("Days", properties["Period"].DisplayName);
            // Reading DisplayName a second time must give the same text.
            Assert.Equal("Days", properties["Period"].DisplayName);
            Assert.Equal("Not used", properties["Period"].Description);
            Assert.Equal("Ticks", properties["Period"].Category);
            // No text exists for this key, so the key itself is shown.
            Assert.Equal("No.Such.Text", properties["Price"].DisplayName);
        }

        [Fact]
        public void J14_EnumDescription_FallsBackToName()
        {
            Assert.Equal("Buy side", Side.Buy.GetDescription());
            Assert.Equal("Sell", Side.Sell.GetDescription());
            Assert.Equal("Buy side", ((Side?)Side.Buy).GetNullableDescription());
            Assert.Equal(string.Empty, ((Side?)null).GetNullableDescription());
            // Value 5 is not defined in Side, so its number is given as the text.
            Assert.Equal("5", ((Side)5).GetDescription());
            Assert.Equal("5", ((Side?)(Side)5).GetNullableDescription());
        }

        [Fact]
        public void J14_ExpressionComparer_SortsByPropertyEitherWayIncludingNullable()
        {
            var rows = new ArrayList { new Row { Number = 2, Optional = 1 }, new Row { Number = 3, Optional = 3 }, new Row { Number = 1, Optional = 2 } };
            var comparer = new ExpressionComparer(typeof(Row), "Number", ListSortDirection.Ascending);

            rows.Sort(comparer);
            Assert.Equal(new[] { 1, 2, 3 }, rows.Cast<Row>().Select(r => r.Number));

            comparer.SetSort("Optional", ListSortDirection.Descending);
            rows.Sort(comparer);
            Assert.Equal(new int?[] { 3, 2, 1 }, rows.Cast<Row>().Select(r => r.Optional));
            // In ascending order null comes before a value, so under the descending Optional sort
            // a null row ranks after a row with 5 and Compare gives 1.
            Assert.Equal(1, comparer.Compare(new Row(), new Row { Optional = 5 }));

            Assert.Throws<ArgumentException>(() => comparer.SetSort("Missing", ListSortDirection.Ascending));
            // The rejected SetSort leaves the earlier descending Optional sort in place, so 1
            // against 2 still gives 1.
            Assert.Equal(1, comparer.Compare(new Row { Optional = 1 }, new Row { Optional = 2 }));
        }

        [Fact]
        public void J14_ExpressionComparer_SortsNullsBeforeValues()
        {
            // The middle Row has both Name and Optional left null, so the two sorts below show
            // where nulls land in each direction.
            var rows = new ArrayList { new Row { Name = "b", Optional = 3 }, new Row(), new Row { Name = "a", Optional = 1 } };
            var comparer = new ExpressionComparer(typeof(Row), "Name", ListSortDirection.Ascending);

            rows.Sort(comparer);
            Assert.Equal(new[] { null, "a", "b" }, rows.Cast<Row>().Select(r => r.Name));

            comparer.SetSort("Optional", ListSortDirection.Descending);
            rows.Sort(comparer);
            // Descending order turns the null-first rule round, so the null Optional row ends up
            // last.
            Assert.Equal(new int?[] { 3, 1, null }, rows.Cast<Row>().Select(r => r.Optional));
        }

        [Fact]
        public void J14_TypeExtensions_NumericKindsAndCasts()
        {
            Assert.True(typeof(double?).IsNumericType());
            Assert.False(typeof(Side).IsNumericType());
            Assert.Equal(3, typeof(uint).GetNumericTypeKind());
            Assert.Equal(typeof(int), typeof(int?).GetNonNullableType());
            Assert.True(typeof(int).IsCastableTo(typeof(long)));
            Assert.False(typeof(long).IsCastableTo(typeof(int)));
            Assert.True(typeof(string).IsCastableTo(typeof(object)));
            // Casting is expected to work in one direction only: EquatableDouble to double, not
            // back.
            Assert.True(typeof(EquatableDouble).IsCastableTo(typeof(double)));
            Assert.False(typeof(double).IsCastableTo(typeof(EquatableDouble)));
        }
    }
}
