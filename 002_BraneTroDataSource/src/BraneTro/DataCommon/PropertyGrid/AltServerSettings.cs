/*
 * Settings of an alternative server (IAltServerSettings.AltServer). No member of it is read in
 * this library.
 */
namespace BraneTro.DataCommon.PropertyGrid
{
    public class AltServerSettings
    {
    }
}
