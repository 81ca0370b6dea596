/*
 * Builds generated code; the host registers it in Locator. CodeManager asks it for the time the
 * compiled assembly was written.
 */
using System;

namespace BraneTro.Utils
{
    public interface IAssemblyGenerator
    {
        bool TryGetLastWriteTime(string assemblyFileName, out DateTime lastWriteTime);
    }
}
