/*
 * Describes a venue where securities trade: its id, display name, owning data source and whether
 * trading is allowed there. Both short constructors delegate to the full one with IsRestricted
 * false.
 */
using System.Text;

namespace BraneTro.DataSource
{
	public class TradePlace : IDataSourceTradePlace
	{
		/// <summary>
		/// Reads the source name from dataSource.Name, so dataSource must not be null here.
		/// </summary>
		public TradePlace(IDataSource dataSource, string id, string name, bool allowTrade)
			: this(dataSource, dataSource.Name, id, name, allowTrade, false)
		{
		}

		/// <summary>
		/// For a venue known only by the data source's name; DataSource stays null.
		/// </summary>
		public TradePlace(string dsname, string id, string name, bool allowTrade)
			: this(null, dsname, id, name, allowTrade, false)
		{
		}

		/// <summary>
		/// Id, DataSource and IsRestricted can only be set here; Name, DSName and AllowTrade stay
		/// writable afterwards.
		/// </summary>
		public TradePlace(IDataSource ds, string dsname, string id, string name, bool allowTrade, bool isRestricted)
		{
			DataSource = ds;
			DSName = dsname;
			Id = id;
			Name = name;
			AllowTrade = allowTrade;
			IsRestricted = isRestricted;
		}

		public string Id { get; private set; }
		public string Name { get; set; }
		public IDataSource DataSource { get; private set; }
		public string DSName { get; set; }
		public bool AllowTrade { get; set; }
		public bool IsRestricted { get; private set; }

		/// <summary>
		/// Only Id, Name and AllowTrade are written, giving text such as: Id = 'X', Name = 'Y',
		/// AllowTrade = True.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("Id = '").Append(Id);
			sb.Append("', Name = '").Append(Name);
			sb.Append("', AllowTrade = ").Append(AllowTrade);
			return sb.ToString();
		}
	}
}
