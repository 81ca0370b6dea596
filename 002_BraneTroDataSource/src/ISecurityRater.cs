/*
 * Declares a predicate over securities and a disposable rater that recalculates on Update and
 * reports balance prices through an event.
 */
using System;

using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public delegate bool SecuritySelectorDelegate(IDataSourceSecurity security);

	public interface ISecurityRater : IDisposable
	{
		event Action<double?, double?, bool> NewBalancePrice;

		void Update();
		double? CalculateProfitVolume();
	}
}
