/*
 * Plain data holders for received alarms, configured source devices and groups of alarms that
 * share one occurrence time. They carry no behaviour.
 */
using System;
using System.Collections.Generic;

namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// State is always "1" when built by ReceiveTrap; Priority and Type stay unset there.
    /// </summary>
    public class SNMPAlarm
    {
        public string Source { get; set; }
        public string OID { get; set; }
        public string AlarmText { get; set; }
        public string State { get; set; }
        public string Priority { get; set; }
        public string Type { get; set; }
        public DateTime TimeOccurence { get; set; }
    }

    public class SourceDevice
    {
        /// <summary>
        /// WriteSNMPAlarm matches this exactly against SNMPAlarm.Source to pick SourceName for the
        /// DeviceName column.
        /// </summary>
        public string SourceIP { get; set; }
        public string SourceName { get; set; }
        public string Priority { get; set; }
        public string AlarmType { get; set; }
        public string Version { get; set; }
        public string User { get; set; }
        public string AuthPass { get; set; }
        public string PrivPass { get; set; }
        public string SecurityLevel { get; set; }
        public string AuthMode { get; set; }
        public string PrivMode { get; set; }
        public string EngineID { get; set; }
        public string FriendlyName { get; set; }
        public string DeviceFriendlyName { get; set; }
    }

    public class SNMPAlarmGroup
    {
        public List<SNMPAlarm> snmpAlarm { get; set; }
        public DateTime TimeOccurence { get; set; }
    }
}
