/*
 * Mirrors the four Thread constructors, and a constructed thread stays unstarted until Start is
 * called.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling
{
	public interface IThreadProfiler
	{
		Thread Create(ThreadStart start);
		Thread Create(ThreadStart start, int maxStackSize);
		Thread Create(ParameterizedThreadStart start);
		Thread Create(ParameterizedThreadStart start, int maxStackSize);
	}
}
