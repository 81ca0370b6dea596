/*
 * Holds an account's balances, leverages and preferred trade places, and raises property-change
 * notifications when a balance or leverage moves. Each numeric setter stores and notifies only
 * when the new value differs from the current one by more than 0.0001. Both Update overloads
 * replace the trade-place list; the two-argument one also swaps the account and zeroes the
 * balances.
 */
using System;
using System.Collections.Generic;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public sealed class AccountInfo : NotifyPropertyChanged
	{
		private double m_fullBalance;
		private double m_availableBalance;
		private double m_planLeverage;
		private double m_factLeverage;

		public AccountInfo(Account acc) : this(acc, new List<string>())
		{
		}

		public AccountInfo(Account acc, IList<string> tradeplaces)
		{
			Account = acc;

			m_availableBalance = m_fullBalance = 0;
			PreferredTradePlaces = tradeplaces;

			// Leverages start at 1 and, unlike balances, are never reset by Update.
			m_factLeverage = m_planLeverage = 1;
		}

		public void Update(Account acc, IList<string> tradeplaces)
		{
			Account = acc;
			// Writes the fields directly, so this reset raises no change notification even when
			// the balances were non-zero.
			m_fullBalance = m_availableBalance = 0;
			PreferredTradePlaces = tradeplaces;
		}

		public void Update(IList<string> tradeplaces)
		{
			PreferredTradePlaces = tradeplaces;
		}

		public Account Account { get; private set; }

		public double FullBalance
		{
			get { return m_fullBalance; }
			set
			{
				// Tolerance check: moving from 100 to 100.00005 is ignored entirely, with no value
				// stored and no event raised.
				if (Math.Abs(m_fullBalance - value) > 0.0001)
				{
					m_fullBalance = value;
					OnPropertyChanged(nameof(FullBalance));
				}
			}
		}

		public double AvailableBalance
		{
			get { return m_availableBalance; }
			set
			{
				if (Math.Abs(m_availableBalance - value) > 0.0001)
				{
					m_availableBalance = value;
					OnPropertyChanged(nameof(AvailableBalance));
				}
			}
		}

		public IList<string> PreferredTradePlaces { get; private set; }

		public double PlanLeverage
		{
			get { return m_planLeverage; }
			set
			{
				if (Math.Abs(m_planLeverage - value) > 0.0001)
				{
					m_planLeverage = value;
					OnPropertyChanged(nameof(PlanLeverage));
				}
			}
		}

		public double FactLeverage
		{
			get { return m_factLeverage; }
			set
			{
				if (Math.Abs(m_factLeverage - value) > 0.0001)
				{
					m_factLeverage = value;
					OnPropertyChanged(nameof(FactLeverage));
				}
			}
		}
	}
}
