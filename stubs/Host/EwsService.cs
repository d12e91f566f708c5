// Stand-in for the processor host's EWS service libraries (Ews.Server.Contract*, Mongoose.Ews.Server*).
// Written from this project's callers: a plain SOAP contract for the operations whose processors
// the project overrides, the processor bases, and a WCF service host base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Ews.Common;
using Ews.Server.Contract;
using Ews.Server.Contract.Processor;
using Mongoose.Common;
using Mongoose.Common.Data;
using Mongoose.Common.Data.Licensing;
using Mongoose.Ews.Server.Data;
using Mongoose.Ews.Server.Processor;

namespace Ews.Server.Contract
{
    public class ValueTypeStateful { public string Id { get; set; } public string Value { get; set; } public string State { get; set; } }
    public class ValueTypeStateless { public string Id { get; set; } public string Value { get; set; } }
    public class ResultType { public string Id { get; set; } public bool Success { get; set; } public string Message { get; set; } }

    public class AlarmEventsType
    {
        public string ID { get; set; }
        public string SourceID { get; set; }
        public string SourceName { get; set; }
        public string Message { get; set; }
        public string State { get; set; }
        public string Acknowledgeable { get; set; }
        public DateTime TimeStampOccurrence { get; set; }
        public DateTime TimeStampTransition { get; set; }
        public string Priority { get; set; }
        public string Type { get; set; }
    }

    public class GetValuesRequest1 { public List<string> GetValuesItemIds { get; set; } }
    public class GetValuesResponse1 { public List<ValueTypeStateful> GetValuesItems { get; set; } public List<ResultType> GetValuesErrorResults { get; set; } }
    public class SetValuesRequest1 { public List<ValueTypeStateless> SetValuesItems { get; set; } }
    public class SetValuesResponse1 { public List<ResultType> SetValuesResults { get; set; } }
    public abstract class AlarmEventsResponse { public List<AlarmEventsType> AlarmEvents { get; set; } public bool MoreDataAvailable { get; set; } }
    public class GetAlarmEventsResponse1 : AlarmEventsResponse { }
    public class GetUpdatedAlarmEventsResponse1 : AlarmEventsResponse { }
    public class AcknowledgeAlarmEventsRequest { public List<string> AcknowledgeAlarmEventsIds { get; set; } }
    public class AcknowledgeAlarmEventsRequest1 { public AcknowledgeAlarmEventsRequest AcknowledgeAlarmEventsRequest { get; set; } }
    public class AcknowledgeAlarmEventsResponse1 { public List<ResultType> AcknowledgeAlarmEventsResults { get; set; } }

    [ServiceContract(Namespace = "urn:ews:dataexchange")]
    public interface IDataExchange
    {
        [OperationContract, XmlSerializerFormat(SupportFaults = true)] GetValuesResponse1 GetValues(GetValuesRequest1 request);
        [OperationContract, XmlSerializerFormat(SupportFaults = true)] SetValuesResponse1 SetValues(SetValuesRequest1 request);
        [OperationContract, XmlSerializerFormat(SupportFaults = true)] GetAlarmEventsResponse1 GetAlarmEvents();
        [OperationContract, XmlSerializerFormat(SupportFaults = true)] GetUpdatedAlarmEventsResponse1 GetUpdatedAlarmEvents();
        [OperationContract, XmlSerializerFormat(SupportFaults = true)] AcknowledgeAlarmEventsResponse1 AcknowledgeAlarmEvents(AcknowledgeAlarmEventsRequest1 request);
    }
}

namespace Ews.Server.Contract.Processor
{
    /// <summary>What every request processor is handed: the server's data and the processor values.</summary>
    public abstract class EwsProcessor
    {
        public EwsServerDataAdapter DataAdapter { get; set; }
        public IProcessorValueDataSource ProcessorValueSource { get; set; }
    }

    public abstract class GetValuesProcessor : EwsProcessor
    {
        protected abstract bool IsValidId(string id);
        protected abstract ValueTypeStateful RetrieveValueItem(string id);

        public GetValuesResponse1 ProcessRequest(GetValuesRequest1 request)
        {
            var response = new GetValuesResponse1 { GetValuesItems = new List<ValueTypeStateful>(), GetValuesErrorResults = new List<ResultType>() };
            foreach (var id in request?.GetValuesItemIds ?? new List<string>())
            {
                if (IsValidId(id)) response.GetValuesItems.Add(RetrieveValueItem(id));
                else response.GetValuesErrorResults.Add(new ResultType { Id = id, Success = false, Message = "Unknown item" });
            }
            return response;
        }
    }

    public abstract class SetValuesProcessor : EwsProcessor
    {
        protected abstract ResultType SetValue(ValueTypeStateless item);

        public SetValuesResponse1 ProcessRequest(SetValuesRequest1 request)
        {
            var response = new SetValuesResponse1 { SetValuesResults = new List<ResultType>() };
            foreach (var item in request?.SetValuesItems ?? new List<ValueTypeStateless>())
            {
                try { response.SetValuesResults.Add(SetValue(item)); }
                catch (Exception e) { response.SetValuesResults.Add(new ResultType { Id = item.Id, Success = false, Message = e.Message }); }
            }
            return response;
        }
    }

    /// <summary>Builds a page of alarm events and hands it to PushDataOntoResponse, which puts it on the response.</summary>
    public abstract class AlarmEventsProcessor<TResponse> : EwsProcessor where TResponse : AlarmEventsResponse, new()
    {
        protected abstract List<AlarmEventsType> ReadPage();

        public TResponse ProcessRequest()
        {
            var response = new TResponse();
            PushDataOntoResponse(response, ReadPage(), false, 0, true);
            return response;
        }

        protected virtual void PushDataOntoResponse(TResponse response, List<AlarmEventsType> pageOfData, bool moreDataAvailable, int nextPage, bool isLastPage)
        {
            response.AlarmEvents = pageOfData.ToList();
            response.MoreDataAvailable = moreDataAvailable;
        }
    }

    public abstract class GetAlarmEventsProcessor<T> : AlarmEventsProcessor<GetAlarmEventsResponse1> { }
    public abstract class GetUpdatedAlarmEventsProcessor<T> : AlarmEventsProcessor<GetUpdatedAlarmEventsResponse1> { }

    public abstract class AcknowledgeAlarmEventsProcessor : EwsProcessor
    {
        public AcknowledgeAlarmEventsResponse1 ProcessRequest(AcknowledgeAlarmEventsRequest1 request) => ProcessRequest_Subclass(request);
        protected abstract AcknowledgeAlarmEventsResponse1 ProcessRequest_Subclass(AcknowledgeAlarmEventsRequest1 request);
    }
}

namespace Mongoose.Ews.Server.Processor
{
    public class MongooseGetValuesProcessor : GetValuesProcessor
    {
        protected override bool IsValidId(string id) => DataAdapter.ValueItems.Any(x => x.AlternateId == id);

        protected override ValueTypeStateful RetrieveValueItem(string id)
        {
            var item = DataAdapter.ValueItems.First(x => x.AlternateId == id);
            return new ValueTypeStateful { Id = id, Value = item.Value, State = item.State.ToEwsString() };
        }
    }

    public class MongooseSetValuesProcessor : SetValuesProcessor
    {
        protected override ResultType SetValue(ValueTypeStateless item)
        {
            var valueItem = DataAdapter.ValueItems.First(x => x.AlternateId == item.Id);
            valueItem.Value = item.Value;
            valueItem.State = EwsValueStateEnum.Good;
            return new ResultType { Id = item.Id, Success = true };
        }
    }

    /// <summary>The page is every alarm event the server recorded.</summary>
    public class MongooseGetAlarmEventsProcessor : GetAlarmEventsProcessor<EwsAlarmEvent>
    {
        protected override List<AlarmEventsType> ReadPage()
        {
            lock (DataAdapter.AlarmEvents) return DataAdapter.AlarmEvents.Select(x => x.ToAlarmEventsType()).ToList();
        }
    }

    /// <summary>The page is the alarm events recorded since the previous call.</summary>
    public class MongooseGetUpdatedAlarmEventsProcessor : GetUpdatedAlarmEventsProcessor<EwsAlarmEvent>
    {
        protected override List<AlarmEventsType> ReadPage()
        {
            lock (DataAdapter.AlarmEvents)
            {
                var page = DataAdapter.AlarmEvents.Skip(DataAdapter.Server.UpdatedAlarmEventsSent).Select(x => x.ToAlarmEventsType()).ToList();
                DataAdapter.Server.UpdatedAlarmEventsSent = DataAdapter.AlarmEvents.Count;
                return page;
            }
        }
    }

    public class MongooseAcknowledgeAlarmEventsProcessor : AcknowledgeAlarmEventsProcessor
    {
        protected override AcknowledgeAlarmEventsResponse1 ProcessRequest_Subclass(AcknowledgeAlarmEventsRequest1 request) =>
            new AcknowledgeAlarmEventsResponse1 { AcknowledgeAlarmEventsResults = new List<ResultType>() };
    }
}

namespace Mongoose.Ews.Server
{
    /// <summary>Runs each operation through the processor that the virtual Create method gives.</summary>
    public class MongooseDataExchange : IDataExchange
    {
        protected virtual GetValuesProcessor CreateGetValuesProcessor() => new MongooseGetValuesProcessor();
        protected virtual SetValuesProcessor CreateSetValuesProcessor() => new MongooseSetValuesProcessor();
        protected virtual GetAlarmEventsProcessor<EwsAlarmEvent> CreateGetAlarmEventsProcessor() => new MongooseGetAlarmEventsProcessor();
        protected virtual GetUpdatedAlarmEventsProcessor<EwsAlarmEvent> CreateGetUpdatedAlarmEventsProcessor() => new MongooseGetUpdatedAlarmEventsProcessor();
        protected virtual AcknowledgeAlarmEventsProcessor CreateAcknowledgeAlarmEventsProcessor() => new MongooseAcknowledgeAlarmEventsProcessor();

        static T Prepare<T>(T processor) where T : EwsProcessor
        {
            processor.DataAdapter = new EwsServerDataAdapter(((EwsServiceHost)OperationContext.Current.Host).Server);
            processor.ProcessorValueSource = MongooseObjectFactory.Current.GetInstance<IProcessorValueDataSource>();
            return processor;
        }

        public GetValuesResponse1 GetValues(GetValuesRequest1 request) => Prepare(CreateGetValuesProcessor()).ProcessRequest(request);
        public SetValuesResponse1 SetValues(SetValuesRequest1 request) => Prepare(CreateSetValuesProcessor()).ProcessRequest(request);
        public GetAlarmEventsResponse1 GetAlarmEvents() => Prepare(CreateGetAlarmEventsProcessor()).ProcessRequest();
        public GetUpdatedAlarmEventsResponse1 GetUpdatedAlarmEvents() => Prepare(CreateGetUpdatedAlarmEventsProcessor()).ProcessRequest();
        public AcknowledgeAlarmEventsResponse1 AcknowledgeAlarmEvents(AcknowledgeAlarmEventsRequest1 request) => Prepare(CreateAcknowledgeAlarmEventsProcessor()).ProcessRequest(request);
    }
}

namespace Mongoose.Ews.Server.Data
{
    /// <summary>WCF host of one EWS server; the subclass adds its endpoints while the host opens.</summary>
    public abstract class EwsServiceHost : ServiceHost
    {
        protected EwsServiceHost(Type serviceType, EwsServer serverConfiguration) : base(serviceType) { Server = serverConfiguration; }
        public EwsServer Server { get; }
        protected string ServerAddress => Server.Address;
        protected bool IsHttps => Server.Address.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

        protected System.ServiceModel.Channels.Binding CreateBinding(bool https) =>
            new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None) { MaxReceivedMessageSize = 1 << 22 };

        protected abstract void ProvisionEndpoint();
        public abstract IEnumerable<Prompt> ValidateCustomLicenseFeatures(ExtensionLicense license);
        public abstract bool IsLicensed { get; }

        protected override void OnOpening()
        {
            ProvisionEndpoint();
            base.OnOpening();
        }
    }
}
