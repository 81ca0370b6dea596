/*
 * Life stages of a reference-counted disposable. None and Usable are the same starting value; the
 * later stages are ordered so that ">= Disposing" means "being or already disposed".
 */
namespace BraneTro.Utils
{
    public enum DisposeState
    {
        None = 0,
        Usable = None,
        Disposing,
        Disposed,
        Failed
    }
}
