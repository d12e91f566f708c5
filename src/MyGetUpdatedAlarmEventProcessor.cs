using Mongoose.Ews.Server.Processor;
using Ews.Server.Contract;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mongoose.Common;
using Mongoose.Common.Data;
using System.Web.Script.Serialization;
using BRARETIA.SnmpToEws.Objects;
using System.Data.SqlClient;
using Mongoose.Ews.Server;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using SnmpSharpNet;

namespace BRARETIA.SNMPToEWS
{
    class MyGetUpdatedAlarmEventProcessor : MongooseGetUpdatedAlarmEventsProcessor 
    {
        /// <summary>
        /// alarms that will be returned to the EWS Client
        /// </summary>
        public static List<AlarmEventsType> alarmEvents = new List<AlarmEventsType>();

        /// <summary>
        /// Store the received snmp alarms in the database and translate them into alarmevent objects for the EWS Client.
        /// Returns how many alarms, from the start of the list, were stored; a failed write stops there.
        /// </summary>
        private int serializeAlarm(List<SNMPAlarm> AlarmList)
        {
            int stored = 0;
            SetDatabase database = new SetDatabase
            {
                ConnectionString = SnmpManagementProcessor.GetConnectionString.Replace("master", SnmpManagementProcessor.GetDatabaseName),
                MasterConnectionString = SnmpManagementProcessor.GetConnectionString,
            };
            try
            {
                var names = GetFriendlyNames() ?? new FriendlyNames();
                string ServerIP = "";
                string ServerName = "NA";
                string Priority;
                string AlarmType;
                // SET SOURCE AND DEFAULT SOURCE IP
                foreach (var alarm in AlarmList)
                {
                    // Each alarm starts from the defaults; only a device match sets Priority and
                    // AlarmType.
                    Priority = "100";
                    AlarmType = "SNMPTrapAlarm";
                    // WRITE TO DATABASE
                    database.WriteSNMPAlarm(alarm);
                    // IF THERE IS A DEFINED SOURCE, USE THAT
                    ServerIP = alarm.Source;
                    if (SnmpManagementProcessor.ReplaceSourceIP)
                    {                       
                        var replace = SnmpManagementProcessor.DeviceList.FirstOrDefault(x => x.SourceIP == ServerIP);
                        if (replace != null)
                        {
                            ServerName = replace.SourceName;
                            Priority = replace.Priority;
                            AlarmType = replace.AlarmType;
                        }                        
                        else
                        {
                            ServerName = ServerIP;
                        }
                    }
                    else
                    {
                        ServerName = ServerIP;
                    }

                    string text = convertOid(alarm.OID, names, alarm.AlarmText);                    
                   
                    // A source of exactly "Ignore" is stored but never becomes an event.
                    if (ServerIP != "Ignore")
                    {
                        // The database gets a new GUID per trap, while alarmEvents keeps one entry
                        // per source and OID.
                        database.WriteEWSAlarm(new AlarmEventsType 
                            { Acknowledgeable = "1", 
                              SourceName = ServerName, 
                              State = alarm.State, 
                              ID = Guid.NewGuid().ToString(), 
                              Message = text, 
                              TimeStampOccurrence = alarm.TimeOccurence, 
                              TimeStampTransition = alarm.TimeOccurence,
                              Priority = Priority,
                              Type = AlarmType
                        });

                        // Add To var for EWS Client
                        var eventsType =
                            alarmEvents.FirstOrDefault(a => a.SourceID == ServerName + "/" + alarm.OID);
                        // if the state is updated, update timestamp else don't touch the occurrence time stamp
                        if (eventsType != null)
                        {
                            // State "0" is what acknowledgement sets, so the next trap starts a
                            // new occurrence. Otherwise the first occurrence time is kept.
                            if (eventsType.State == "0") 
                                eventsType.TimeStampOccurrence = alarm.TimeOccurence; 
                            eventsType.TimeStampTransition = alarm.TimeOccurence;
                            eventsType.State = alarm.State;
                            eventsType.Message = text;
                        }
                        else
                        {
                            alarmEvents.Add(new AlarmEventsType { Acknowledgeable = "1", SourceName = ServerName, State = alarm.State, ID = Guid.NewGuid().ToString(), Message = text, TimeStampOccurrence = alarm.TimeOccurence, TimeStampTransition = alarm.TimeOccurence, SourceID = ServerName + "/" + alarm.OID, Priority = Priority, Type = AlarmType });
                        }
                    }
                    stored++;
                }
                if (AlarmList.Count() > 0)
                {
                    Logger.LogInfo("There are " + AlarmList.Count().ToString() + " updating SNMP alarms received from Trap");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("When updating Alarms:" + ex.Message);
            }
            return stored;
        }

        /// <summary>
        /// The first exact OID match wins. When there are no names or no match, the trap text is
        /// used.
        /// </summary>
        public string convertOid(string oid,FriendlyNames names,string alarmText)
        {
           if(names==null)
            {
                return alarmText;
            }
           if(names.Names.Count==0)
            {
                return alarmText;
            }
            foreach (var x in names.Names)
            {
                if(x.OID==oid)
                {
                    return x.Text;
                }
            }
            return alarmText;
        }
        /// <summary>
        /// An empty stored value gives null. The first call creates and saves an empty entry for
        /// the key.
        /// </summary>
        public Devices GetDevices(string processorName)
        {
            var item = FindOrCreateProcessorValue(processorName);
            var serializer = new JavaScriptSerializer();
            if (!String.IsNullOrEmpty(item.Value))
                return serializer.Deserialize<Devices>(Decrypt(item.Value));
            return null;
        }
        /// <summary>
        /// The value is Base64 of UTF-16 text protected with DPAPI at machine scope, so it only
        /// unprotects on the machine that protected it. Malformed Base64 throws FormatException.
        /// </summary>
        public static string Decrypt(string text)
        {
            return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
        }
        public FriendlyNames GetFriendlyNames()
        {
            // A server ID "S1" gives the key "Friendly_S1".
            var item = FindOrCreateProcessorValue("Friendly_" + SnmpManagementProcessor.GetEwsServerDataAdapter.ServerId);
            var serializer = new JavaScriptSerializer();
            if (!String.IsNullOrEmpty(item.Value))
                return serializer.Deserialize<FriendlyNames>(Decrypt(item.Value));
            return null;
        }

        /// <summary>
        /// Finds the processor value with the given key, or creates and saves a new one
        /// </summary>
        /// <param name="key"></param>
        /// <param name="group"></param>
        /// <param name="aggregate"></param>
        /// <returns></returns>
        protected ProcessorValue FindOrCreateProcessorValue(string key, string group = null, string aggregate = null)
        {
            // A null group or aggregate matches any value.
            var item = this.ProcessorValueSource.Items.FirstOrDefault(x =>
                x.Key == key && (group == null || x.Group == group) && (aggregate == null || x.Aggregate == aggregate));
            if (item == null)
            {
                item = new ProcessorValue { Key = key, Group = group, Aggregate = aggregate };
                this.ProcessorValueSource.Add(item);
                // The new entry is saved at once with no Value, so later callers find it and
                // return null.
                this.ProcessorValueSource.Save();
            }

            return item;
        }

        /// <summary>
        /// it overwrite PushDataOntoResponse
        /// </summary>
        /// <param name="response"></param>
        /// <param name="pageOfData"></param>
        /// <param name="moreDataAvailable"></param>
        /// <param name="nextPage"></param>
        /// <param name="isLastPage"></param>
        protected override void PushDataOntoResponse(GetUpdatedAlarmEventsResponse1 response, List<AlarmEventsType> pageOfData, bool moreDataAvailable, int nextPage, bool isLastPage)
        {
            // The alarm list and the trap queue are shared by every request and the trap thread,
            // so both are locked while they are read and changed.
            lock (alarmEvents) lock (ReceiveTrap.SNMPAlarms)
            {
                // Queued traps are merged and the stored ones taken off the queue, then the full
                // alarm list replaces the base page. Traps after a failed write stay queued for the
                // next call. The full list is all there is, so no further page is announced.
                if (ReceiveTrap.SNMPAlarms.Count() > 0)
                {
                    try
                    {
                        ReceiveTrap.SNMPAlarms.RemoveRange(0, serializeAlarm(ReceiveTrap.SNMPAlarms)); // Read and remove the stored alarms
                        base.PushDataOntoResponse(response, alarmEvents, false, nextPage, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("When push alarm data onto response:" + ex.Message);
                    }
                }
                else
                {
                    // With no new traps, the base page is returned unchanged.
                    base.PushDataOntoResponse(response, pageOfData, moreDataAvailable, nextPage, isLastPage);
                }
            }
        }       
    }
}
