using System;
using System.Collections.Generic;
using System.Linq;
using Mongoose.Ews.Server.Data;
using Mongoose.Ews.Server.Processor;
using Ews.Server.Contract;
using SxL.Common;
using BRARETIA.SnmpToEws.Objects;
namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// Applies operator acknowledgements to the shared in-memory alarm list and the database before
    /// the base processor builds the response.
    /// </summary>
    class MyAlarmAcknowledgementProcessor : MongooseAcknowledgeAlarmEventsProcessor 
    {
        /// <summary>
        /// Override ProcessRequest_Subclass
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected override AcknowledgeAlarmEventsResponse1 ProcessRequest_Subclass(AcknowledgeAlarmEventsRequest1 request)
        {
            List<string> acklist = request.AcknowledgeAlarmEventsRequest.AcknowledgeAlarmEventsIds;
            try
            {
                List<AlarmEventsType> AcknowledgeAlarm = new List<AlarmEventsType>();
                // The shared alarm list and trap queue are locked while they are read and changed.
                lock (MyGetUpdatedAlarmEventProcessor.alarmEvents)
                {
                    foreach (string Id in acklist)
                    {
                        AlarmEventsType alarm = MyGetUpdatedAlarmEventProcessor.alarmEvents.FirstOrDefault(x => x.ID == Id);
                        if (alarm != null)
                        {
                            alarm.State = "0";
                            // Re-queueing the alarm as a trap with State "0" makes the next
                            // updated-alarms poll store it and push the acknowledged state to clients.
                            // SourceID is SourceName + "/" + OID, so the OID part finds the same event.
                            lock (ReceiveTrap.SNMPAlarms) ReceiveTrap.SNMPAlarms.Add(new SNMPAlarm { Source = alarm.SourceName, OID = alarm.SourceID.Substring(alarm.SourceName.Length + 1), AlarmText = alarm.Message, State = "0", TimeOccurence = alarm.TimeStampTransition });
                            AcknowledgeAlarm.Add(alarm);
                            Logger.LogInfo("The alarm event {" + Id + "}has been acknowledged:" + alarm.Message);
                        }
                    }
                }
                foreach(AlarmEventsType al in AcknowledgeAlarm)
                {
                    database.WriteEWSAlarm(al);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
            // The base handler runs even when the loop threw, because the catch only logs.
            return base.ProcessRequest_Subclass(request);
        }

        /// <summary>
        /// Every "master" in the server connection string is replaced by the configured database
        /// name.
        /// </summary>
        SetDatabase database = new SetDatabase
        {
            MasterConnectionString = SnmpManagementProcessor.GetConnectionString,
            ConnectionString = SnmpManagementProcessor.GetConnectionString.Replace("master", SnmpManagementProcessor.GetDatabaseName),
        };

    }
}
