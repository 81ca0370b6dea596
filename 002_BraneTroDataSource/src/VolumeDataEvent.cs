/*
 * Delivers each VolumeData synchronously to the first subscriber only, ignoring any others and
 * their thread option.
 */
namespace BraneTro.DataSource
{
	using System.Linq;

	public sealed class VolumeDataEvent : DataSourceEvent<VolumeData>
    {
		public override void Publish(VolumeData payload)
		{
			var feed = Subscriptions.FirstOrDefault();
			if (feed == null)
				return;
            feed.SimpleAction(payload);
		}
	}
}
