// ReSharper disable InconsistentNaming
namespace BraneTro.DataSource
{
	public class AccountOrder
	{
		#region Properties

		public Account Account { get; set; }

		/// <summary>
		/// Falls back to an empty string when no account is attached, so reading it never throws.
		/// </summary>
		public string AccountName => Account != null ? Account.Name : string.Empty;

		public int Quantity { get; set; }

		#endregion
	}
}
