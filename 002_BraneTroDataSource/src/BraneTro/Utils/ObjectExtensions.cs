/*
 * Cast in call form: obj.As<T>() is (T)obj, and throws InvalidCastException the same way.
 */
namespace BraneTro.Utils
{
    public static class ObjectExtensions
    {
        public static T As<T>(this object obj)
        {
            return (T)obj;
        }
    }
}
