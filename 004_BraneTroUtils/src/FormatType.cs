/*
 * How a column's value is formatted for display.
 */
namespace BraneTro.Utils
{
    public enum FormatType
    {
        Usual
    }
}
