/*
 * Represents a broker account tied to one trade source. Its identity is the source name joined to
 * the account id. Equality and hashing both use that combined key, while the name, treaty, type
 * and flags stay editable without affecting it. The shorter constructors fill a missing name or
 * treaty with the account id and pick a normal type without debit. MakeAccountStub builds a
 * stub-typed placeholder.
 */
using System;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public class Account
	{
		public enum AccountType
		{
			NORMAL = 0,
			STUB = 1
		}

		public Account(ITradeSource ds, string accountId)
			: this(ds, accountId, accountId, accountId, AccountType.NORMAL, false)
		{
		}

		public Account(ITradeSource ds, string accountId, string name)
			: this(ds, accountId, name, accountId, AccountType.NORMAL, false)
		{
		}

		public Account(ITradeSource ds, string accountId, string name, string treaty, AccountType type, bool allowDebet)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			DataSource = ds;
			Id = accountId;
			// Combined key: a source named "X" with id "123" gives "X:123", and a null id leaves
			// just "X:".
			UniqueId = ds.Name + @":" + accountId;
			Name = name;
			Treaty = treaty;
			Type = type;
			AllowDebet = allowDebet;
		}

		public ITradeSource DataSource { get; }

		public string UniqueId { get; private set; }

		public string Id { get; private set; }

		public string Name { get; set; }

		public string VisualName => Name + ":" + Id + "(" + DataSource.Name + ")";

		public string Treaty { get; set; }

		public AccountType Type { get; set; }

		public bool AllowDebet { get; set; }

        public bool IsPortfolioCanCalculate { get; set; }

		public string BrokerInfo { get; set; }

		public override string ToString()
		{
			return "Id = '" + Id + "', Name = '" + Name + "', Treaty = '" + Treaty + "', Type = '" + Type + "', AllowDebet = '" + AllowDebet + "'";
		}

		public override bool Equals(object obj)
		{
			var acc = obj as Account;
			if (acc == null)
				return false;
			return UniqueId == acc.UniqueId;
		}

		public override int GetHashCode()
		{
			return AppUtils.GetHashCode32(UniqueId);
		}

		public static Account MakeAccountStub(ITradeSource ds, string id)
		{
			// A null id becomes empty, so Id, Name and Treaty are never null on a stub; a null
			// source still throws in the constructor.
			id = id ?? string.Empty;
			return new Account(ds, id, id, id, AccountType.STUB, false);
		}
	}
}
