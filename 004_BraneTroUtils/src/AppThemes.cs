/*
 * Colour themes of the application's views.
 */
namespace BraneTro.Utils
{
    public enum AppThemes
    {
        Light,
        Dark
    }
}
