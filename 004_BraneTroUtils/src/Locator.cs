/*
 * Keeps one provider delegate and calls it on every read of Current, so the locator returned can
 * differ between reads; Current is null until SetLocatorProvider gets a non-null provider.
 */
namespace BraneTro.Utils
{
	/// <summary>
	/// Equivalent of service locator
	/// </summary>
	public static class Locator
	{
	    private static ServiceLocatorProvider s_currentProvider; 

		/// <summary>
		/// Gets service locator.
		/// </summary>
		/// <value>The current.</value>
		public static IServiceLocator Current
		{
			get { return s_currentProvider?.Invoke(); }
		}

        public static void SetLocatorProvider(ServiceLocatorProvider newProvider)
		{
			s_currentProvider = newProvider;
		}
	}
}
