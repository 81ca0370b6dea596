/*
 * Marks a cache whose BeginUpdate must be called for every update, even when the caller already
 * holds the object for that key (FastDataStorage then never serves it from its own index).
 */
namespace BraneTro.Utils
{
    public interface IAlwaysUseBeginUpdate
    {
    }
}
