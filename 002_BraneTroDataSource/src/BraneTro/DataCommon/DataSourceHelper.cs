/*
 * Finds the data source a BaseData names, through the IDataSourceManager registered in Locator;
 * null when no manager is registered or it knows no such source.
 */
using BraneTro.DataSource;
using BraneTro.Utils;

namespace BraneTro.DataCommon
{
    public static class DataSourceHelper
    {
        public static IDataSource GetDataSource(BaseData data)
        {
            var manager = Locator.Current?.GetInstance<IDataSourceManager>();
            return manager?.GetAsync(data.DataSourceName).Result;
        }
    }
}
