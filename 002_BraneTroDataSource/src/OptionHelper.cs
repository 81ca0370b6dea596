/*
 * Finds the data source behind a data item and asks it for the option set of that item's security.
 * It returns null when no source is found, when the source lacks IOptionSupport, or when the
 * source itself returns null.
 */
namespace BraneTro.DataSource
{
    using BraneTro.DataCommon;

    /// <summary>
    /// The option helper.
    /// </summary>
    public static class OptionHelper
    {
        /// <summary>
        /// The get option.
        /// </summary>
        /// <param name="sourceData">
        /// The source data.
        /// </param>
        /// <returns>
        /// The <see cref="OptionSecurity"/>.
        /// </returns>
        public static OptionSecurity GetOption(BaseData sourceData)
        {
            var source = DataSourceHelper.GetDataSource(sourceData);
            if (source == null)
                return null;

            return (source as IOptionSupport)?.GetOption(sourceData.SecurityId);
        }
    }
}
