/*
 * Contract for handing out typed arrays of a given length and taking them back through
 * ReleaseArray.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IMemoryManagement
	{
		T[] GetArray<T>(int count);
		void ReleaseArray(Array array);
	}
}
