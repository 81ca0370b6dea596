/*
 * Asynchronous limit check in the Begin/End pattern. BeginCheckLimits starts a check for a
 * security, an account and an optional price, and EndCheckLimits takes the returned IAsyncResult
 * to get the CheckLimitsResult.
 */
using System;

namespace BraneTro.DataSource
{
	public interface ICheckLimitsService
	{
		IAsyncResult BeginCheckLimits(IDataSourceSecurity security, Account account, double? price,
			AsyncCallback callback, CheckLimitsResult state);
		CheckLimitsResult EndCheckLimits(IAsyncResult ar);
	}
}
