/*
 * Names a security of a data source by the source's name and the security's id. Two instances with
 * the same names are equal, so BaseData can key dictionaries and sets.
 */
namespace BraneTro.DataCommon
{
    public class BaseData
    {
        public string DataSourceName { get; set; }

        public string SecurityId { get; set; }

        public override bool Equals(object obj)
        {
            return obj is BaseData other && other.DataSourceName == DataSourceName && other.SecurityId == SecurityId;
        }

        public override int GetHashCode()
        {
            return (DataSourceName?.GetHashCode() ?? 0) ^ (SecurityId?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return DataSourceName + ":" + SecurityId;
        }
    }
}
