/*
 * Localised strings of the application, read from the Resources/Strings table in CurrentCulture.
 * GetString gives null for an unknown id, GetStringOrId gives the id itself.
 */
using System.Globalization;
using System.Resources;

namespace BraneTro.Utils
{
    public static class RM
    {
        private static readonly ResourceManager s_resources = new ResourceManager("BraneTro.Utils.Resources.Strings", typeof(RM).Assembly);

        public static CultureInfo CurrentCulture { get; set; } = CultureInfo.CurrentUICulture;

        public static string GetString(string id)
        {
            return id == null ? null : s_resources.GetString(id, CurrentCulture);
        }

        public static string GetStringOrId(string id)
        {
            return GetString(id) ?? id;
        }

        /// <summary>
        /// Looks up "id.postfix" first, then the id alone; an unknown id (or an already translated
        /// text) comes back unchanged.
        /// </summary>
        public static string GetStringWithPostfix(string id, string postfix)
        {
            return GetString(id + "." + postfix) ?? GetStringOrId(id);
        }
    }
}
