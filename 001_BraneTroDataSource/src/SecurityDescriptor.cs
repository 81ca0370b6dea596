/*
 * Pairs a data source with one of its instruments; both are plain settable references.
 */
namespace BraneTro.DataSource
{
    public class SecurityDescriptor
    {
        public IDataSource DataSource
        {
            get;
            set;
        }

        public IDataSourceSecurity Security
        {
            get;
            set;
        }
    }
}
