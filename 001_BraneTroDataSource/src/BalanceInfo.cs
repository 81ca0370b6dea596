/*
 * Models one table row of position and balance figures for an account, a security and a trade
 * place. Every figure is a nullable double whose setter stores the new value and raises
 * PropertyChanged only when DoubleUtil.AreDiff reports it as different, so repeated identical
 * updates produce no events. Display strings come from the three referenced objects and fall back
 * to empty strings when a reference is unset. Row identity is the account's UniqueId, the trade
 * place Id and the security Id; equality, hashing, the operators and ToString all use it, and the
 * figures take no part.
 */
using System;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public class BalanceInfo : UncheckedDisposableViewModel, IAccountInfo, IEquatable<BalanceInfo>
	{
		private double? m_assessedPrice;
		private double? m_balForwardVolume;
		private double? m_balance;
		private double? m_balancePrice;
		private double? m_bought;
		private double? m_bruttoRest;
		private double? m_commission;
		private double? m_dailyCommission;
		private double? m_dailyPl;
		private double? m_plCalc;
		private double? m_inBids;
		private double? m_inOffers;
		private double? m_incomeRest;
		private double? m_planRest;
		private double? m_prevClose;
		private double? m_profitVolume;
		private double? m_realRest;
		private double? m_sold;
		private double? m_turnover;
		private double? m_varMargin;
		/// <summary>
		/// Plain auto-property: assigning it raises no notification, neither for itself nor for
		/// AccountName, AccountCode or AccountId derived from it.
		/// </summary>
		public Account Account { get; set; }

		/// <summary>
		/// Releases nothing: the row keeps its references to account, security and trade place
		/// after disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}

		#region Binded

		public string AccountName => Account != null ? Account.Name : string.Empty;

		/// <summary>
		/// Uses UniqueId rather than Id, so this code, and with it row equality, includes the trade
		/// source name.
		/// </summary>
		public string AccountCode => Account != null ? Account.UniqueId : string.Empty;

		/// <summary>
		/// The only Column attribute here that sets SortDirection; it applies to the plain account
		/// id, not the source-qualified code.
		/// </summary>
		[Column("acc_code", true, SortDirection = 1)]
		public string AccountId => Account != null ? Account.Id : string.Empty;

		/// <summary>
		/// Like Account, assigning Security or TradePlace notifies nothing, so the derived id, name
		/// and code strings are only read afresh when something asks for them.
		/// </summary>
		public IDataSourceSecurity Security { get; set; }

		public string SecurityId => Security != null ? Security.Id : string.Empty;

        [Column("paper_ticker", true)]
		public string SecurityName => Security != null ? Security.Name : string.Empty;
        
        [Column("paper_name", true)]
		public string SecurityFullName => Security != null ? Security.FullName : string.Empty;

		public IDataSourceTradePlace TradePlace { get; set; }

		public string TradePlaceCode => TradePlace != null ? TradePlace.Id : string.Empty;

        [Column("place_name", true)]
		public string TradePlaceName => TradePlace != null ? TradePlace.Name : string.Empty;

		[Column("income_rest", true, Template = "IncomeRestTemplate")]
		public double? IncomeRest
		{
			get { return m_incomeRest; }
			set
			{
				// Every figure below follows the same pattern: compare through DoubleUtil.AreDiff,
				// then store, then notify by nameof so the event name tracks the property name.
				if (DoubleUtil.AreDiff(m_incomeRest, value))
				{
					m_incomeRest = value;
					OnPropertyChanged(nameof(IncomeRest));
				}
			}
		}

		[Column("real_rest", true, Template = "RealRestTemplate")]
		public double? RealRest
		{
			get { return m_realRest; }
			set
			{
				if (DoubleUtil.AreDiff(m_realRest, value))
				{
					m_realRest = value;
					OnPropertyChanged(nameof(RealRest));
				}
			}
		}

		[Column("plan_rest", true, Template = "PlanRestTemplate")]
		public double? PlanRest
		{
			get { return m_planRest; }
			set
			{
				if (DoubleUtil.AreDiff(m_planRest, value))
				{
					m_planRest = value;
					OnPropertyChanged(nameof(PlanRest));
				}
			}
		}

		/// <summary>
		/// Unlike the other figures, BruttoRest has no Column attribute, though it still notifies.
		/// </summary>
		public double? BruttoRest
		{
			get { return m_bruttoRest; }
			set
			{
				if (DoubleUtil.AreDiff(m_bruttoRest, value))
				{
					m_bruttoRest = value;
					OnPropertyChanged(nameof(BruttoRest));
				}
			}
		}

		[Column("turnover", false, Template = "TurnoverTemplate")]
		public double? Turnover
		{
			get { return m_turnover; }
			set
			{
				if (DoubleUtil.AreDiff(m_turnover, value))
				{
					m_turnover = value;
					OnPropertyChanged(nameof(Turnover));
				}
			}
		}

		[Column("balance_price", true, Template = "BalancePriceTemplate")]
		public double? BalancePrice
		{
			get { return m_balancePrice; }
			set
			{
				if (DoubleUtil.AreDiff(m_balancePrice, value))
				{
					m_balancePrice = value;
					OnPropertyChanged(nameof(BalancePrice));
				}
			}
		}

		[Column("assessed_price", true, Template = "AssessedPriceTemplate")]
		public double? AssessedPrice
		{
			get { return m_assessedPrice; }
			set
			{
				if (DoubleUtil.AreDiff(m_assessedPrice, value))
				{
					m_assessedPrice = value;
					OnPropertyChanged(nameof(AssessedPrice));
				}
			}
		}

		[Column("daily_comm", false)]
		public double? DailyCommission
		{
			get { return m_dailyCommission; }
			set
			{
				if (DoubleUtil.AreDiff(m_dailyCommission, value))
				{
					m_dailyCommission = value;
					OnPropertyChanged(nameof(DailyCommission));
				}
			}
		}

		[Column("Commission", false)]
		public double? Commission
		{
			get { return m_commission; }
			set
			{
				if (DoubleUtil.AreDiff(m_commission, value))
				{
					m_commission = value;
					OnPropertyChanged(nameof(Commission));
				}
			}
		}

		[Column("balance_vol", true, Template = "BalanceTemplate")]
		public double? Balance
		{
			get { return m_balance; }
			set
			{
				if (DoubleUtil.AreDiff(m_balance, value))
				{
					m_balance = value;
					OnPropertyChanged(nameof(Balance));
				}
			}
		}

		[Column("bal_forward_vol", false, Template = "BalForwardVolumeTemplate")]
		public double? BalForwardVolume
		{
			get { return m_balForwardVolume; }
			set
			{
				if (DoubleUtil.AreDiff(m_balForwardVolume, value))
				{
					m_balForwardVolume = value;
					OnPropertyChanged(nameof(BalForwardVolume));
				}
			}
		}

		[Column("profit_vol", true, Template = "ProfitVolumeTemplate")]
		public double? ProfitVolume
		{
			get { return m_profitVolume; }
			set
			{
				if (DoubleUtil.AreDiff(m_profitVolume, value))
				{
					m_profitVolume = value;
					OnPropertyChanged(nameof(ProfitVolume));
				}
			}
		}

		[Column("prev_close", false, Template = "PrevCloseTemplate")]
		public double? PrevClose
		{
			get { return m_prevClose; }
			set
			{
				if (DoubleUtil.AreDiff(m_prevClose, value))
				{
					m_prevClose = value;
					OnPropertyChanged(nameof(PrevClose));
				}
			}
		}

		[Column("in_bids", true, Template = "InBidsTemplate")]
		public double? InBids
		{
			get { return m_inBids; }
			set
			{
				if (DoubleUtil.AreDiff(m_inBids, value))
				{
					m_inBids = value;
					OnPropertyChanged(nameof(InBids));
				}
			}
		}

		[Column("in_offers", true, Template = "InOffersTemplate")]
		public double? InOffers
		{
			get { return m_inOffers; }
			set
			{
				if (DoubleUtil.AreDiff(m_inOffers, value))
				{
					m_inOffers = value;
					OnPropertyChanged(nameof(InOffers));
				}
			}
		}

		[Column("bought", false, Template = "BoughtTemplate")]
		public double? Bought
		{
			get { return m_bought; }
			set
			{
				if (DoubleUtil.AreDiff(m_bought, value))
				{
					m_bought = value;
					OnPropertyChanged(nameof(Bought));
				}
			}
		}

		[Column("sold", false, Template = "SoldTemplate")]
		public double? Sold
		{
			get { return m_sold; }
			set
			{
				if (DoubleUtil.AreDiff(m_sold, value))
				{
					m_sold = value;
					OnPropertyChanged(nameof(Sold));
				}
			}
		}

		[Column("daily_pl", true, Template = "DailyPlTemplate")]
		public double? DailyPl
		{
			get { return m_dailyPl; }
			set
			{
				if (DoubleUtil.AreDiff(m_dailyPl, value))
				{
					m_dailyPl = value;
					OnPropertyChanged(nameof(DailyPl));
				}
			}
		}

		[Column("PlCalc", false, Template = "PlCalcTemplate")]
		public double? PlCalc
		{
			get { return m_plCalc; }
			set
			{
				if (DoubleUtil.AreDiff(m_plCalc, value))
				{
					m_plCalc = value;
					OnPropertyChanged(nameof(PlCalc));
				}
			}
		}

		[Column("var_margin", false, Template = "VarMarginTemplate")]
		public double? VarMargin
		{
			get { return m_varMargin; }
			set
			{
				if (DoubleUtil.AreDiff(m_varMargin, value))
				{
					m_varMargin = value;
					OnPropertyChanged(nameof(VarMargin));
				}
			}
		}

		#endregion

		/// <summary>
		/// Plain int with no notification and no part in equality.
		/// </summary>
		public int LastUpdate { get; set; }

		#region Equals

		/// <summary>
		/// Any object that is not a BalanceInfo, including null, compares unequal; otherwise the
		/// typed overload decides.
		/// </summary>
		public override bool Equals(object other)
		{
			var result = false;

			var otherObj = other as BalanceInfo;

			if (otherObj != null)
				result = Equals(otherObj);

			return result;
		}

		/// <summary>
		/// XORs the hash codes of the references that are set. For example, a row with only an
		/// account gives that account's hash, and a row with all three unset gives 0. Equal rows
		/// get equal hashes only while Account, TradePlace and Security hash consistently with the
		/// ids compared in Equals. None of the three may be swapped while the row sits in a
		/// hash-based collection.
		/// </summary>
		public override int GetHashCode()
		{
			var code = 0;

			if (Account != null)
				code = Account.GetHashCode();

			if (TradePlace != null)
				code ^= TradePlace.GetHashCode();

			if (Security != null)
				code ^= Security.GetHashCode();

			return code;
		}

		public override string ToString()
		{
			// For example, account UniqueId "X:123", place "P" and security "S" give "X:123:P:S";
			// unset parts appear as empty.
			return $"{AccountCode}:{TradePlaceCode}:{SecurityId}";
		}

		public bool Equals(BalanceInfo other)
		{
			// ReferenceEquals avoids re-entering the overloaded == operator, which itself calls
			// this method.
			if (ReferenceEquals(other, null))
				return false;

			// Compares derived strings, so two rows with all three references unset are equal, and
			// so are two rows with the same keys but different figures.
			return AccountCode == other.AccountCode &&
				TradePlaceCode == other.TradePlaceCode &&
				SecurityId == other.SecurityId;
		}

		public static bool operator ==(BalanceInfo lhs, BalanceInfo rhs)
		{
			// Test for null.
			if (ReferenceEquals(lhs, null))
			{
				// Only the left side is null.
				return ReferenceEquals(rhs, null);
			}

			// With a non-null lhs, Equals(BalanceInfo) returns false for a null rhs, so rhs needs
			// no null check here.
			return lhs.Equals(rhs);
		}

		public static bool operator !=(BalanceInfo lhs, BalanceInfo rhs)
		{
			// Defined through == so the two operators cannot disagree.
			return !(lhs == rhs);
		}

		#endregion
	}
}
