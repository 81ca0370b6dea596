/*
 * A place where actions run: CheckAccess tells whether the caller already runs there.
 */
using System;

namespace BraneTro.Utils
{
    public interface IExecutionContext
    {
        bool CheckAccess();

        void InvokeAsync(Action action);
    }
}
