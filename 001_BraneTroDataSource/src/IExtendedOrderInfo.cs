/*
 * Order info extended with optional stop and take prices, both nullable.
 */
using System;
using BraneTro.Utils;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
	public interface IExtendedOrderInfo : ICommonOrderInfo, ICommentInfoWithPortfolio, ICommentInfo, ICloneable
	{
		double? StopPrice { get; set; }
		double? TakePrice { get; set; }
	}
}
