/*
 * A disposable shared by several users: each Attach adds a use that a later Dispose releases.
 */
using System;

namespace BraneTro.Utils
{
    public interface IAttachedDisposable : IDisposable
    {
        void Attach();

        DisposeState DisposeState { get; }

        bool IsDisposedOrDisposing { get; }

        bool IsDisposed { get; }
    }
}
