/*
 * Plain data holders: SourceObject carries one polled OID with its device address and SNMP
 * credentials as text, and the two result classes pair a device IP with the v2 or v3 packet it
 * returned.
 */
namespace BRARETIA.SNMPToEWS
{
    using SnmpSharpNet;

    /// <summary>
    /// One instance per polled OID, so a device with several OIDs appears in several instances.
    /// </summary>
    public class SourceObject
    {
        #region Properties

        public string DeviceName { get; set; }
        public string OID { get; set; }
        public string ValueType { get; set; }
        public string ServerIP { get; set; }
        public string Community { get; set; }
        /// <summary>
        /// The CSV loader stores "2" here when the cell is empty.
        /// </summary>
        public string Version { get; set; }
        public string User { get; set; }
        public string AuthPass { get; set; }
        public string PrivPass { get; set; }
        public string SecurityLevel { get; set; }
        public string AuthMode { get; set; }
        public string PrivMode { get; set; }
        public string FriendlyName { get; set; }
        public string DeviceFriendlyName { get; set; }
        #endregion
    }
    public class SNMPResult
    {
        #region Properties
        public string ServerIP { get; set; }

        public SnmpV2Packet snmpV2Packet { get; set; }
        #endregion
    }

    public class SNMPResultV3
    {
        #region Properties
        public string ServerIP { get; set; }

        public SnmpV3Packet snmpV3Packet { get; set; }
        #endregion
    }
}
