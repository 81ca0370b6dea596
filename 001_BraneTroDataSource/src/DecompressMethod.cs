/*
 * Decompression method choice with no default option; Method1 is 0, so it is also the enum's
 * default value.
 */
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public enum DecompressMethod
	{
		[LocalizeDescription("DecompressMethod.Method1")]
		Method1 = 0,
		[LocalizeDescription("DecompressMethod.Method2")]
		Method2 = 1,
		[LocalizeDescription("DecompressMethod.Method3")]
		Method3 = 2,
	}
}
