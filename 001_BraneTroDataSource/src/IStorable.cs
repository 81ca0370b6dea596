/*
 * An item that writes itself to a binary stream and reads itself back; Restore gets the version
 * of the stream's layout.
 */
using System.IO;

namespace BraneTro.DataSource
{
	public interface IStorable
	{
		void Store(BinaryWriter stream);
		void Restore(BinaryReader stream, int version);
	}
}
