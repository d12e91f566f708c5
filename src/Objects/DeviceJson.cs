/*
 * Plain data classes for the stored device list. Devices wraps a list of DeviceJson, and each
 * DeviceJson holds one SNMP device's address, credentials, flags and its DeviceOidsJson entries.
 * GetDevices deserializes this shape from decrypted JSON, so the property names make up the stored
 * format.
 */
using BRARETIA.SnmpToEws.Objects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BRARETIA.SnmpToEws.Objects
{
    public class DeviceJson
    {
        public List<DeviceOidsJson> OIDS { get; set; }
        public string IP { get; set; }
        public string FriendlyName { get; set; }
        public string SourceName { get; set; }
        public string Priority { get; set; }
        public int Version { get; set; }
        public string User { get; set; }
        public string AuthPass { get; set; }
        public string PrivPass { get; set; }
        public string AlarmType { get; set; }
        public string EngineId { get; set; }
        public bool TrapSource { get; set; }
        public bool DeviceOffline { get; set; }
        public string SecurityLevel { get; set; }
        public SnmpSharpNet.AuthenticationDigests AuthMode { get; set; }
        public SnmpSharpNet.PrivacyProtocols PrivMode { get; set; }

        /// <summary>
        /// Starts with an empty OIDS list and both flags false, so OIDs can be added to a new
        /// device without a null check.
        /// </summary>
        public DeviceJson()
        {
            OIDS = new List<DeviceOidsJson>();
            TrapSource = false;
            DeviceOffline = false;
        }
    }
    /// <summary>
    /// Holds credentials for each OID as well as for the device, with the auth and privacy modes
    /// kept both as library enums and as free text.
    /// </summary>
    public class DeviceOidsJson
    {
        public string OID { get; set; }
        public string ValueType { get; set; }
        public string Community { get; set; }
        public int Version { get; set; }
        public string User { get; set; }
        public string AuthPass { get; set; }
        public string PrivPass { get; set; }
        public String SecurityLevel { get; set; }
        public SnmpSharpNet.AuthenticationDigests AuthMode { get; set; }
        public SnmpSharpNet.PrivacyProtocols PrivMode { get; set; }
        public String AuthModeString { get; set; }
        public String PrivModeString { get; set; }
        public string FriendlyName { get; set; }
        public string DeviceFriendlyName { get; set; }
    }
    public class Devices
    {
        public List<DeviceJson> DevicesJson { get; set; }

        public Devices()
        {
            DevicesJson = new List<DeviceJson>();
        }
    }
}
