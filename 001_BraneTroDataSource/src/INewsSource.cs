/*
 * News subscription: handlers attached with AttachNewsEvents receive batches of items together
 * with the sending source.
 */
namespace BraneTro.DataSource
{
	public delegate void NewsDelegate(INewsSource sender, INewsItem[] items);

	public interface INewsSource
	{
		void AttachNewsEvents(NewsDelegate dlg);
		void DetachNewsEvents(NewsDelegate dlg);
	}
}
