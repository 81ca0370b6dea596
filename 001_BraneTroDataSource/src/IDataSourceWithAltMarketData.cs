/*
 * Lets a source take market data from an alternative source chosen by type name. The source
 * reports which type names it supports and is told after that source has connected.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
    public interface IDataSourceWithAltMarketData
    {
        string AltDataSourceTypeName { get; set; }

        bool IsThisAltDataSourceSupported(string typeName);

        IEnumerable<string> GetAltDataSourcesSupported();

        void AfterAltSourceConnected();
    }
}
