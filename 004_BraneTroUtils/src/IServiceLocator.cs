/*
 * The service locator that Locator.Current hands out, and the delegate that provides it.
 */
using System;

namespace BraneTro.Utils
{
    public interface IServiceLocator
    {
        object GetInstance(Type serviceType);

        TService GetInstance<TService>() where TService : class;
    }

    public delegate IServiceLocator ServiceLocatorProvider();
}
