/*
 * Stand-in replacement of the Interactive Brokers client API for this project (not the real
 * library): only the data types that IBUtils uses.
 */
using System.Runtime.Serialization;

namespace IBApi
{
    /// <summary>
    /// This stub's Contract has only these seven string properties, whereas the real IBApi Contract
    /// also carries ConId, Strike, Right, LastTradeDateOrContractMonth and other members.
    /// </summary>
    [DataContract]
    public class Contract
    {
        [DataMember] public string SecType { get; set; }
        [DataMember] public string Symbol { get; set; }
        [DataMember] public string Exchange { get; set; }
        [DataMember] public string PrimaryExch { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public string LocalSymbol { get; set; }
        [DataMember] public string Multiplier { get; set; }
    }

    public class ContractDetails
    {
        public Contract Contract { get; set; }
        public double MinTick { get; set; }
        public int PriceMagnifier { get; set; }
        public string LongName { get; set; }
    }

    public class ScannerSubscription
    {
        public string ScanCode { get; set; }
        public string Instrument { get; set; }
        public string LocationCode { get; set; }
        public int NumberOfRows { get; set; } = -1;
    }
}

namespace IBApi.Messages
{
    public class ContractDetailsMessage
    {
        public ContractDetailsMessage(int requestId, ContractDetails contractDetails)
        {
            RequestId = requestId;
            ContractDetails = contractDetails;
        }

        public int RequestId { get; set; }
        public ContractDetails ContractDetails { get; set; }
    }

    public class ScannerMessage
    {
        public ScannerMessage(int requestId, int rank, ContractDetails contractDetails)
        {
            RequestId = requestId;
            Rank = rank;
            ContractDetails = contractDetails;
        }

        public int RequestId { get; set; }
        public int Rank { get; set; }
        public ContractDetails ContractDetails { get; set; }
    }
}
