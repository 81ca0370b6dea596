/*
 * Delivers each VolumeData synchronously to the first live subscriber only, ignoring any others
 * and their thread option.
 */
namespace BraneTro.DataSource
{
	using System.Linq;

	public sealed class VolumeDataEvent : DataSourceEvent<VolumeData>
    {
		public override void Publish(VolumeData payload)
		{
			var feed = Subscriptions.Select(s => s.Action).FirstOrDefault(a => a != null);
			if (feed == null)
				return;
            feed(payload);
		}
	}
}
