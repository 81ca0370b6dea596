/*
 * An immutable payload carrying a provider id, a crypto flag and a level, all set in the
 * constructor.
 */
namespace BraneTro.DataSource
{
	public sealed class VolumeData
	{
		public VolumeData(string providerId, bool isCrypto, int level)
		{
			ProviderId = providerId;
			IsCrypto = isCrypto;
			Level = level;
		}

		public string ProviderId { get; }

		public bool IsCrypto { get; }

		public int Level { get; }

	}
}
