/*
 * View that takes offline securities and a trade place in Init and exposes the selection as
 * Result.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	public interface IOfflineDataSettingsView
	{
		void Init(IEnumerable<OfflineSecurity> securities, TradePlace tp, Func<OfflineSecurity, bool> headerLoader);
		IEnumerable<OfflineSecurity> Result { get; }
	}
}
