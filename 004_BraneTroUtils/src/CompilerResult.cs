/*
 * Carries a compiler outcome for CodeManager.LoadAssembly. It holds either a location with
 * optional raw assembly and symbol bytes and no errors, or a location with an error list.
 */
using System;

namespace BraneTro.Utils
{
    public sealed class CompilerResult
    {
        public CompilerResult(string assemblyLocation, byte[] rawAssembly = null, byte[] rawSymbolStore = null)
        {
            AssemblyLocation = assemblyLocation;
            RawAssembly = rawAssembly;
            RawSymbolStore = rawSymbolStore;
            // A successful result never has null Errors.
            Errors = EmptyArrays.String;
        }

        public CompilerResult(string assemblyLocation, string[] errors)
        {
            AssemblyLocation = assemblyLocation;
            // A null error list throws; raw bytes stay null in this form.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
        }

        public string AssemblyLocation { get; }
        public byte[] RawAssembly { get; }
        public byte[] RawSymbolStore { get; }
        public string[] Errors { get; }
    }
}
