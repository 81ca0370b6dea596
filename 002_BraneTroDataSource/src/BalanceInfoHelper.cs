/*
 * Values one account's position in one security from quote updates. A nested rater watches the
 * security data, picks a price by the sign of the real rest, optionally inverts it, and picks a
 * deposit. It then raises NewBalancePrice, which SetBalancePrice handles by storing the assessed
 * and balance prices, recomputing profit and optionally raising a balance event. UpdateBalance
 * later turns these stored prices into turnover, planned rest and balance value, and may refresh
 * the account's money balance.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BraneTro.DataSource;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public sealed class BalanceInfoHelper : BalanceInfo
	{
		#region security rater

		private sealed class SecurityDataRater : ISecurityRater
		{
			private ISecurityData m_sd;
			private readonly BalanceInfo m_balance;

			public bool InvPrice { get; }

			public event Action<double?, double?, bool> NewBalancePrice;

			/// <summary>
			/// Set once any update sees a non-zero rest and never cleared. It is passed as
			/// riseUpdate, so balance events start only after the position has been open at least
			/// once.
			/// </summary>
			private bool m_wasNotZeroOnce;

			public SecurityDataRater(ISecurityData sd, BalanceInfo balance, bool invPrice)
			{
				InvPrice = invPrice;
				m_balance = balance;

				m_sd = sd;
				if (m_sd == null)
					return;

				if(!m_sd.Security.IsOption)
					LoggerManager.Debug(s_log, "BalanceInfoHelper: Attach fininfo to '{0}'", m_sd.Security);
				m_sd.Attach(Update, null, null);
			}

			public void Dispose()
			{
				if (m_sd == null)
					return;
				if (!m_sd.Security.IsOption)
					LoggerManager.Debug(s_log, "BalanceInfoHelper: Detach fininfo to '{0}'", m_sd.Security);
				// Clearing m_sd makes any later callback return at the first check in Update.
				m_sd.Detach(Update, null, null);
				m_sd = null;
			}

			private void Update(ISecurityData data, FinInfo info)
			{
				if (m_sd == null)
					return;

				double? balancePrice = null;
				// A long rest is priced at the bid and a short one at the ask, falling back to
				// last then close. For example, with rest -5, no ask and last 10, the price is 10.
				// Without FinInfo or any of these prices the price is 0.
				double realRest = m_balance.RealRest ?? 0;
				if (DoubleUtil.IsZero(realRest))
				{
					balancePrice = info?.LastPrice ?? (info?.ClosePrice ?? 0);
				}
				else if (realRest < 0)
				{
					balancePrice = info?.Ask ?? (info?.LastPrice ?? (info?.ClosePrice ?? 0));
				}
				else if (realRest > 0)
				{
					balancePrice = info?.Bid ?? (info?.LastPrice ?? (info?.ClosePrice ?? 0));
				}
				// Inverting turns a rate of 0.8 into 1.25; a price of 0 stays 0.
				if (balancePrice != null && InvPrice && !DoubleUtil.IsZero(balancePrice.Value))
					balancePrice = 1 / balancePrice.Value;

				if (!DoubleUtil.IsZero(realRest))
				{
					m_wasNotZeroOnce = true;
				}

				double? balanceMoney = null;
				if (info != null)
				{
					// The buy deposit is used for a long rest. The sell deposit covers short or
					// flat rests, and also long rests whose buy deposit is zero.
					if (realRest > 0 && !DoubleUtil.IsZero(info.BuyDeposit))
					{
						Debug.Assert(info.BuyDeposit != null, "info.BuyDeposit != null");
						balanceMoney = info.BuyDeposit.Value;
					}
					else if (!DoubleUtil.IsZero(info.SellDeposit))
					{
						Debug.Assert(info.SellDeposit != null, "info.SellDeposit != null");
						balanceMoney = info.SellDeposit.Value;
					}
				}
				NewBalancePrice?.Invoke(balancePrice, balanceMoney, m_wasNotZeroOnce);
			}

			public void Update()
			{
				if (m_sd != null)
					Update(m_sd, m_sd.FinInfo);
			}

			public double? CalculateProfitVolume()
			{
				var realRest = m_balance.RealRest;
				if (realRest == null || DoubleUtil.IsZero(realRest.Value))
					return null;

				// For example, assessed 105, balance price 100 and rest -2 give -10.
				var priceDiff = m_balance.AssessedPrice - m_balance.BalancePrice;
				return priceDiff * realRest;
			}
		}

		#endregion

		private static readonly ILogger s_log = LoggerManager.GetLogger<BalanceInfoHelper>();

		private ISecurityRater m_securityRater;
		private TradableHelper m_ds;

		private double m_curBalancePrice;
		private bool m_isDeposited;

		public BalanceInfoHelper(Account account, IDataSourceSecurity sec, TradableHelper ds) 
			: this(account, sec, ds.GetSecurityData(sec), ds)
		{
		}

		public BalanceInfoHelper(Account account, IDataSourceSecurity sec, ISecurityData sd, TradableHelper ds, bool invRate = false)
			: this(account, sec, (ISecurityRater)null, ds)
		{
			SetSecurityRater(new SecurityDataRater(sd, this, invRate));
		}

		public BalanceInfoHelper(Account account, IDataSourceSecurity sec, ISecurityRater sd, TradableHelper ds)
		{
			m_ds = ds;

			// Both recalculation flags start enabled, so UpdateBalance computes Balance and checks
			// the money balance until a caller turns them off.
			IsBalanceUpdated = true;
			IsAccountUpdated = true;

			Security = sec;
			TradePlace = sec.TradePlace;
			Account = account;

			SetSecurityRater(sd);
		}

		private void SetSecurityRater(ISecurityRater securityRater)
		{
			m_securityRater = securityRater;
			if (m_securityRater != null)
			{
				// The immediate Update pushes a first price through SetBalancePrice, which needs
				// m_securityRater and m_ds already assigned.
				m_securityRater.NewBalancePrice += SetBalancePrice;
				m_securityRater.Update();
			}
		}

		public bool IsDisposed()
		{
			return DisposeState > DisposeState.Disposing;
		}

		public bool IsBalanceUpdated { get; set; }

		public bool IsAccountUpdated { get; set; }

		protected override void Dispose(bool andManaged)
		{
			try
			{
				m_securityRater?.Dispose();
				m_securityRater = null;
				m_ds = null;
			}
			catch (Exception exc)
			{
				LoggerManager.Error(s_log, exc, "OnDispose");
			}
		}

		public void SetBalancePrice(double? newAssetPrice, double? newBalancePrice, bool riseUpdate)
		{
			// Returns early when the price has not changed. A null new price always passes
			// through.
			if (newAssetPrice != null &&
				AssessedPrice != null && DoubleUtil.AreClose(newAssetPrice.Value, AssessedPrice.Value))
				return;

			AssessedPrice = newAssetPrice;
			// The deposit, when present, takes the place of the asset price as the value per unit.
			m_curBalancePrice = newBalancePrice ?? newAssetPrice.Value;
			m_isDeposited = newBalancePrice != null;

			if (BalancePrice != null && RealRest != null && !DoubleUtil.IsZero(RealRest))
			{
				ProfitVolume = m_securityRater.CalculateProfitVolume();
			}
			else
			{
				ProfitVolume = null;
			}

			// Only the rater's riseUpdate flag decides whether TradableHelper is told about the
			// change.
			if (riseUpdate)
				m_ds.RaiseBalanceEvent(this, false);
		}

		public void UpdateBalance()
		{
            // Returns early once disposal has started.
            if (DisposeState != DisposeState.None)
                return;

            Turnover = (Bought ?? 0) + (Sold ?? 0);
			double realRest = RealRest ?? 0;
			// For example, rest 10 with 3 in bids and 2 in offers gives a planned rest of 11.
			PlanRest = realRest + (InBids ?? 0) - (InOffers ?? 0);

			if (IsBalanceUpdated && !DoubleUtil.IsZero(m_curBalancePrice))
			{
				// For a deposited position the absolute rest is used, so rest -4 at price 50 gives
				// 200. Otherwise the signed value is -200.
				Balance = m_isDeposited ? Math.Abs(realRest) * m_curBalancePrice : realRest * m_curBalancePrice;
			}

			if (IsAccountUpdated && Account != null)
			{
				BalanceInfo balanceCurrent = m_ds?.GetBalanceCurrency(Account.Id, null);
                if (balanceCurrent != null)
                {
                    // The money balance is refreshed only if there is income rest with no previous
                    // close, or a non-zero balance.
                    if ((!DoubleUtil.IsZero(IncomeRest) && PrevClose == null) || (!DoubleUtil.IsZero(Balance)))
                    {
                        m_ds?.UpdateMoneyBalance(Account.Id);
                    }
                }
			}
		}
	}
}
