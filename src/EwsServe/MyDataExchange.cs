/*
 * Plugs the SNMP-backed value processors and the alarm processors into the Mongoose EWS data
 * exchange, and implements the extra DoSomething operation of the extended contract.
 */
using BRARETIA.SnmpToEws.Objects;
using Mongoose.Common.Data;
using Mongoose.Ews.Server;
using SxL.Common;
using System;
using System.Web.Script.Serialization;
using SnmpSharpNet;
using Ews.Server.Contract;
using Mongoose.Ews.Server.Data;
using System.ServiceModel;
using Ews.Server.Contract.Processor;
using Mongoose.Common;
using System.Security.Cryptography;
using SNMPToEWS.EwsServe;

namespace BRARETIA.SNMPToEWS.EwsServe
{
    // This version has the CreateX overrides that instantiate the custom processors
    public class MyDataExchange : MongooseDataExchange, INewDataExchange
      {

        /// <summary>
        /// Returns a new processor on each call, so every get processor starts with empty SNMP
        /// packet caches.
        /// </summary>
        protected override GetValuesProcessor CreateGetValuesProcessor()
        {
            return new MyCustomGetValuesProcessor();
        }
        protected override SetValuesProcessor CreateSetValuesProcessor()
        {
            return new MyCustomSetValuesProcessor();
        }

        public DoSomethingResponse DoSomething()
        {
            // {0:f} formats the UTC time as full date and short time.
            return new DoSomethingResponse { ResponseMessage = string.Format("Your extended EWS Server served a DoSomething call at right now! {0:f}", DateTime.UtcNow) };
        }

        /// <summary>
        /// If the alarm processor's constructor throws, only the message is logged and null is
        /// returned instead of the error; the other two alarm factories follow the same pattern.
        /// </summary>
        protected override GetUpdatedAlarmEventsProcessor<EwsAlarmEvent> CreateGetUpdatedAlarmEventsProcessor()
        {
            try
            {
                return new MyGetUpdatedAlarmEventProcessor();
            }
            catch (Exception ex)
            { Logger.LogError("When call MyGetUpdatedAlarmEventProcessor with Error:" + ex.Message); }
            return null;
        }

        protected override GetAlarmEventsProcessor<EwsAlarmEvent> CreateGetAlarmEventsProcessor()
        {
            try
            {
                return new MyGetAlarmEventProcessor();
            }
            catch (Exception ex)
            { Logger.LogError("When call MyGetAlarmEventProcessor with Error:" + ex.Message); }
            return null;
        }

        protected override AcknowledgeAlarmEventsProcessor CreateAcknowledgeAlarmEventsProcessor()
        {
            try
            {
                return new MyAlarmAcknowledgementProcessor();
            }
            catch (Exception ex)
            { Logger.LogError("When call MyAlarmAcknowledgementProcessor with Error:" + ex.Message); }
            return null;
        }

    }
}
