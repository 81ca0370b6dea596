/*
 * The host's registry of data sources, registered in Locator; it hands out a source by its name.
 */
using System.Threading.Tasks;
using BraneTro.DataSource;

namespace BraneTro.DataCommon
{
    public interface IDataSourceManager
    {
        Task<IDataSource> GetAsync(string name);
    }
}
