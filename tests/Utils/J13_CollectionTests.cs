/*
 * Checks the collection helpers through their public calls. TransactionCollection is expected to
 * gather every change made between BeginTransaction and the matching EndTransaction into one
 * BlockCollectionChanged event. That event fires only when the outermost transaction ends, and
 * per-item CollectionChanged events are held back. LinqUtils is expected to sync lists, search
 * them, pick distinct items by key and turn rows into columns. ConcurrentHashSet and
 * MultiValueDictionary each keep their own rules on duplicates and removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.Utils;
using BraneTro.Utils.Collections;
using Xunit;

namespace BraneTro.Tests
{
    public class J13_CollectionTests
    {
        [Fact]
        public void J13_TransactionCollection_AddRangeRaisesOneBlockEvent()
        {
            var collection = new TransactionCollection<int>();
            var blocks = new List<int[]>();
            var changes = 0;
            // Both counters are attached before the first change, so every event raised by
            // AddRange is caught.
            collection.BlockCollectionChanged += (s, e) => blocks.Add(e.AddItems.ToArray());
            collection.CollectionChanged += (s, e) => changes++;

            collection.AddRange(new[] { 1, 2, 3 });

            Assert.Equal(new[] { 1, 2, 3 }, Assert.Single(blocks));
            // AddRange reports through the block event only, so no per-item CollectionChanged is
            // raised; a plain Add afterwards raises exactly one.
            Assert.Equal(0, changes);
            collection.Add(4);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void J13_TransactionCollection_NestedBlockReportsAtOutermostEnd()
        {
            var collection = new TransactionCollection<string> { "a", "b", "c" };
            var removed = new List<string[]>();
            var added = new List<string[]>();
            collection.BlockCollectionChanged += (s, e) =>
            {
                removed.Add(e.RemoveItems.ToArray());
                added.Add(e.AddItems.ToArray());
            };

            // After RemoveAt(0) the list is b, c, so index 0 in the inner block replaces "b" with
            // "x"; the block then reports removed a, b and added x, y.
            collection.BeginTransaction();
            collection.RemoveAt(0);
            collection.BeginTransaction();
            collection[0] = "x";
            collection.EndTransaction();
            // Ending the inner transaction must not report anything, because the outer one is
            // still open.
            Assert.Empty(removed);
            collection.AddRange(new[] { "y" });
            collection.EndTransaction();

            Assert.Equal(new[] { "a", "b" }, Assert.Single(removed));
            Assert.Equal(new[] { "x", "y" }, Assert.Single(added));

            collection.BeginTransaction();
            collection.Clear();
            collection.EndTransaction();
            // After the first block the contents are x, c, y, so Clear reports all three as
            // removed in that order.
            Assert.Equal(new[] { "x", "c", "y" }, removed[1]);
        }

        [Fact]
        public void J13_LinqUtils_SyncInsertSearchAndDistinct()
        {
            var data = new List<string> { "A", "B" };
            // Update copies the new items into data with duplicates dropped and returns true when
            // the contents changed. Passing C, B later returns false, so order alone does not
            // count as a change.
            Assert.True(LinqUtils.Update(data, new[] { "B", "C", "C" }));
            Assert.Equal(new[] { "B", "C" }, data);
            Assert.False(LinqUtils.Update(data, new[] { "C", "B" }));

            IList<int> list = new[] { 1, 4 }.ToList();
            list.InsertRange(1, new[] { 2, 3 });
            Assert.Equal(new[] { 1, 2, 3, 4 }, list);

            Assert.Equal(2, list.FindIndex(x => x == 3));
            Assert.Equal(-1, list.FindIndex(x => x == 9));
            Assert.False(((IEnumerable<int>)null).Exists(x => true));
            Assert.Throws<ArgumentNullException>(() => list.Exists(null));
            // The first item per key is kept: "ac" shares the key 'a' with "ab" and is dropped.
            Assert.Equal(new[] { "ab", "b" }, LinqUtils.DistinctBy(new[] { "ab", "ac", "b" }, s => s[0]).ToArray());
            // A default value gives null, and any other value is returned unchanged.
            Assert.Null(0.GetValueOrNull());
            Assert.Equal(5, 5.GetValueOrNull());
        }

        [Fact]
        public void J13_AlignAndInvert_TurnsRowsIntoColumnsPaddingShortRows()
        {
            // Rows of lengths 3 and 2 give 3 columns; the short row is padded with default(int),
            // so column 2 is 3, 0.
            var columns = LinqUtils.AlignAndInvert<int>(new[] { new[] { 1, 2, 3 }, new[] { 4, 5 } });

            Assert.Equal(3, columns.Count);
            Assert.Equal(new[] { 1, 4 }, columns[0]);
            Assert.Equal(new[] { 3, 0 }, columns[2]);
            Assert.Equal(5, columns[1][1]);
            Assert.Equal(new[] { 2, 5 }, LinqUtils.AlignAndInvert<int>(new[] { new[] { 1, 2 }, new[] { 4, 5 } })[1]);
            Assert.Empty(LinqUtils.AlignAndInvert<int>(null));
        }

        [Fact]
        public void J13_SetsAndMultiValues_KeepTheirOwnRules()
        {
            var set = new ConcurrentHashSet<int>();
            Assert.True(set.Add(1));
            Assert.False(set.Add(1));
            Assert.True(set.Remove(1));
            Assert.Equal(0, set.Count);
            set.Dispose();
            // Once disposed, the set throws instead of accepting more items.
            Assert.Throws<ObjectDisposedException>(() => set.Add(2));

            var multi = new MultiValueDictionary<string, int>();
            multi.Add("k", 1);
            multi.Add("k", 1);
            // Duplicate values under one key are kept, and Remove takes away one copy only.
            Assert.Equal(new[] { 1, 1 }, multi["k"]);
            Assert.True(multi.Remove("k", 1));
            Assert.False(multi.Remove("none", 1));
            Assert.Equal(new[] { 1 }, multi["k"]);
        }
    }
}
