/*
 * Declares a WCF service contract that adds one DoSomething operation to the standard
 * IDataExchange operations, serialized with XmlSerializer and allowing SOAP faults.
 */
using Ews.Server.Contract;
using Ews.Server.Contract.Processor;
using Mongoose.Ews.Server;
using SxL.Common;
using System.ServiceModel;
using SNMPToEWS.EwsServe;

namespace BRARETIA.SNMPToEWS.EwsServe
{
    [ServiceContract]
    public interface INewDataExchange : IDataExchange
    {
        [OperationContract]
        [XmlSerializerFormat(SupportFaults = true)]
        DoSomethingResponse DoSomething();
    }
}
