/*
 * Checks reference-counted disposal in DisposeHelper and in its collection and view-model
 * variants. Each Attach adds a holder and each Dispose releases one, and cleanup runs only on the
 * release that brings the count to zero. A failing cleanup is passed to the static logger facade,
 * rethrown to the caller, and leaves DisposeState.Failed. The facade is shared, so the class is in
 * the "Global" collection and restores the previous logger.
 */
using System;
using System.Collections.Generic;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J11_DisposalTests
    {
        private sealed class Resource : DisposeHelper
        {
            /// <summary>
            /// Cleanups counts calls to Dispose(bool), and Fail makes that cleanup throw so the
            /// failure path can be tested.
            /// </summary>
            public int Cleanups;
            public bool Fail;

            protected override void Dispose(bool disposing)
            {
                Cleanups++;
                if (Fail)
                    throw new InvalidOperationException("cleanup");
            }
        }

        private sealed class Item : IDisposable
        {
            public bool IsDisposed;
            public void Dispose() => IsDisposed = true;
        }

        /// <summary>
        /// Records only the exceptions passed to Error. Debug and Warn are ignored.
        /// </summary>
        private sealed class Logger : IDisposeHelperLogger
        {
            public readonly List<Exception> Errors = new List<Exception>();
            public void Debug(string message) { }
            public void Warn(Exception exception) { }
            public void Error(Exception exception) => Errors.Add(exception);
        }

        private sealed class ViewModel : UncheckedDisposableViewModel
        {
            public int Cleanups;
            public bool Fail;

            protected override void Dispose(bool disposing)
            {
                Cleanups++;
                if (Fail)
                    throw new InvalidOperationException("cleanup");
            }
        }

        [Fact]
        public void J11_DisposeHelper_CleansUpOnTheLastRelease()
        {
            var resource = new Resource();
            // After one Attach, two Dispose calls are needed. The first only releases a holder,
            // leaving the state at None and running no cleanup.
            resource.Attach();

            resource.Dispose();
            Assert.Equal(0, resource.Cleanups);
            Assert.Equal(DisposeState.None, resource.DisposeState);

            resource.Dispose();
            Assert.Equal(1, resource.Cleanups);
            Assert.True(resource.IsDisposed);
            // After cleanup has run, both IsDisposed and IsDisposedOrDisposing report true.
            Assert.True(resource.IsDisposedOrDisposing);
        }

        [Fact]
        public void J11_DisposeHelper_FailedCleanupIsLoggedAndRethrown()
        {
            var saved = DisposeHelperLoggerFacade.Current;
            var logger = new Logger();
            DisposeHelperLoggerFacade.SetLogger(logger);
            try
            {
                var resource = new Resource { Fail = true };

                // The exception thrown by the cleanup is the one the caller receives, and that
                // same instance is logged exactly once.
                var error = Assert.Throws<InvalidOperationException>(() => resource.Dispose());
                Assert.Equal(DisposeState.Failed, resource.DisposeState);
                Assert.Equal(new[] { error }, logger.Errors);
            }
            finally
            {
                DisposeHelperLoggerFacade.SetLogger(saved);
            }
        }

        [Fact]
        public void J11_DisposableCollection_DisposesItemsOnlyOnTheLastRelease()
        {
            var collection = new DisposableObservaibleCollection<Item>();
            var item = new Item();
            collection.Add(item);
            // Because of the Attach, the first Dispose leaves the item in the list and undisposed.
            // The second Dispose disposes the item, empties the collection and marks it disposed.
            collection.Attach();

            collection.Dispose();
            Assert.Same(item, Assert.Single(collection));
            Assert.False(item.IsDisposed);

            collection.Dispose();
            Assert.Empty(collection);
            Assert.True(item.IsDisposed);
            Assert.True(collection.IsDisposed);
        }

        [Fact]
        public void J11_DisposableCollection_ClearDisposesItems()
        {
            var collection = new DisposableObservaibleCollection<Item>();
            var item = new Item();
            collection.Add(item);

            // Clear disposes the removed items, while the collection itself stays in state None.
            collection.Clear();

            Assert.True(item.IsDisposed);
            Assert.Equal(DisposeState.None, collection.DisposeState);
        }

        [Fact]
        public void J11_ViewModel_DisposesOnceEvenAfterAFailure()
        {
            var viewModel = new ViewModel();
            // A second Dispose does not run the cleanup again, and the state stays Disposed.
            viewModel.Dispose();
            viewModel.Dispose();
            Assert.Equal(1, viewModel.Cleanups);
            Assert.Equal(DisposeState.Disposed, viewModel.DisposeState);

            var failing = new ViewModel { Fail = true };
            // After a failed cleanup, a second Dispose does not retry it. The count stays at 1 and
            // the state stays Failed.
            Assert.Throws<InvalidOperationException>(() => failing.Dispose());
            failing.Dispose();
            Assert.Equal(1, failing.Cleanups);
            Assert.Equal(DisposeState.Failed, failing.DisposeState);
        }
    }
}
