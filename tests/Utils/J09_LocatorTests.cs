/*
 * Checks the static Locator and ObjectContainer: registering an interface to a type, the transient
 * life cycle, registering a ready instance, constructor injection, and how unregistered types are
 * reported. Locator reads from a static provider function, so the tests here reset it to null, and
 * the class is in the "Global" collection.
 */
using System;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J09_LocatorTests
    {
        /// <summary>
        /// Small nested service types. Feed has both a parameterless constructor and one that takes
        /// a clock, so the test can see which constructor the container picks.
        /// </summary>
        public interface IClock { }

        public sealed class Clock : IClock { }

        public interface IFeed { IClock Clock { get; } }

        public sealed class Feed : IFeed
        {
            public Feed() { }

            public Feed(IClock clock) => Clock = clock;

            public IClock Clock { get; }
        }

        [Fact]
        public void J09_Locator_HandsOutServicesOfTheRegisteredContainer()
        {
            var container = new ObjectContainer();
            container.Register<IClock, Clock>();
            // The provider is a function that returns the container, and Locator.Current is read
            // through it.
            Locator.SetLocatorProvider(() => container);
            try
            {
                Assert.IsType<Clock>(Locator.Current.GetInstance<IClock>());
                // With the default registration, the generic lookup and the Type-based lookup
                // return the same instance.
                Assert.Same(Locator.Current.GetInstance<IClock>(), Locator.Current.GetInstance(typeof(IClock)));
            }
            finally
            {
                Locator.SetLocatorProvider(null);
            }
            // Once the provider is set to null, Current is null.
            Assert.Null(Locator.Current);
        }

        [Fact]
        public void J09_ObjectContainer_SingletonTransientInstanceAndInjection()
        {
            var container = new ObjectContainer();
            container.Register<IClock, Clock>();
            // The transient feed is created anew on each resolve. Each feed still receives the
            // same non-null clock, so the clock constructor was chosen and the clock is shared.
            container.Register<IFeed, Feed>(LifeCycle.Transient);

            var feed1 = container.Resolve<IFeed>();
            var feed2 = container.Resolve<IFeed>();

            Assert.NotSame(feed1, feed2);
            Assert.NotNull(feed1.Clock);
            Assert.Same(feed1.Clock, feed2.Clock);

            var ready = new Clock();
            var other = new ObjectContainer();
            // The instance registered first stays in place: the later type registration for the
            // same interface does not replace it.
            other.Register<IClock>(ready);
            other.Register<IClock, Clock>();
            Assert.Same(ready, other.GetService(typeof(IClock)));
        }

        [Fact]
        public void J09_ObjectContainer_UnregisteredTypeGivesNullOrError()
        {
            var container = new ObjectContainer();
            container.Register<IFeed, Feed>();

            // For an unregistered type, Resolve without an argument, GetInstance and GetService
            // all return null, while Resolve(true) throws.
            Assert.Null(container.Resolve<IClock>());
            Assert.Null(container.GetInstance<IClock>());
            Assert.Null(container.GetService(typeof(IClock)));
            Assert.Throws<TypeNotRegisteredException>(() => container.Resolve<IClock>(true));
            // The feed's longest constructor needs the unregistered clock.
            Assert.Throws<TypeNotRegisteredException>(() => container.Resolve<IFeed>());
        }
    }
}
