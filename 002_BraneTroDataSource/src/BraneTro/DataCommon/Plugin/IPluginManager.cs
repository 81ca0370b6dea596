/*
 * The host's plug-in registry, registered in Locator; it hands out the plug-in that implements a
 * contract, or null.
 */
namespace BraneTro.DataCommon.Plugin
{
    public interface IPluginManager
    {
        T GetPlugin<T>();
    }
}
