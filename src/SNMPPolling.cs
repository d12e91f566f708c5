/*
 * Loads polling definitions (device, OID, credentials) from a CSV file or a parsed device list
 * into shared static lists, and sends SNMP v2c and v3 get and set requests to UDP port 161 of a
 * device. Both loaders replace the current EWS server's entry in SourceList, along with the flat
 * ServerList and SourceOIDList. The list-based gets put up to
 * SnmpManagementProcessor.GetNumberofOids OIDs in each PDU, and the v3 methods run engine
 * discovery before setting credentials and resend after usmStats reports. The list-based gets and
 * the v3 single get log failures and return null, the v2 single get lets exceptions through, and
 * the sets wrap request errors in ArgumentException.
 */
namespace BRARETIA.SNMPToEWS
{
    using BRARETIA.SnmpToEws.Objects;
    using Mongoose.Common;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SnmpSharpNet;
    using SxL.Common;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using System.Net;

    /// <summary>
    /// All members are static, so the lists are shared process-wide and each loader call overwrites
    /// what the previous one left.
    /// </summary>
    public class SNMPPolling
    {
        /// <summary>
        /// These two lists get one entry per loaded row, in row order, so index i of SourceOIDList
        /// and of ServerList belong to the same source; an IP repeats once for each of its OIDs.
        /// </summary>
        public static List<string> SourceOIDList = new List<string>();
        public static List<string> ServerList = new List<string>();
        /// <summary>
        /// Keyed by EWS server id; a load replaces that server's whole list rather than merging
        /// into it.
        /// </summary>
        public static ConcurrentDictionary<string, List<SourceObject>> SourceList = new ConcurrentDictionary<string, List<SourceObject>>();
        public static List<string> OfflineIPList = new List<string>();
        // How often a v3 get is sent again after a usmStats report (unknown engine id or user, or
        // not in the time window) before the report is returned.
        const int UsmReportResends = 2;



        #region getSourceObjectList
        /// <summary>
        /// The CSV header must have every column read below, including "Server IP" with its space;
        /// a missing column makes the DataRow indexer throw, and nothing here catches it.
        /// </summary>
        public static void getSourceObjectList(string csvFilePath)
        {
            // Built locally and published only at the end, so a throw partway through the rows
            // leaves the shared lists as they were.
            List<SourceObject> Sources = new List<SourceObject>();
            List<string> OIDS = new List<string>();
            List<string> SERVERS = new List<string>();

            DataTable dt = ReadCSV.OpenCSV(csvFilePath);

            foreach (DataRow drow in dt.Rows)
            {
                // Version defaults to "2" when the cell is empty; every other field is copied as
                // text, and a DBNull cell becomes an empty string through ToString.
                Sources.Add(new SourceObject()
                {
                    DeviceName = drow["DeviceName"].ToString(),
                    OID = drow["OID"].ToString(),
                    ValueType = drow["ValueType"].ToString(),
                    ServerIP = drow["Server IP"].ToString(),
                    Version = drow["Version"].ToString() == "" ? "2" : drow["Version"].ToString(),
                    User = drow["User"].ToString(),
                    AuthPass = drow["AuthPass"].ToString(),
                    PrivPass = drow["PrivPass"].ToString(),
                    SecurityLevel = drow["SecurityLevel"].ToString(),
                    AuthMode = drow["AuthMode"].ToString(),
                    PrivMode = drow["PrivMode"].ToString(),
                    Community = drow["Community"].ToString(),
                    FriendlyName = drow["FriendlyName"].ToString(),
                    DeviceFriendlyName = drow["DeviceFriendlyName"].ToString(),
                });
                SERVERS.Add(drow["Server IP"].ToString());
                OIDS.Add(drow["OID"].ToString());
            }
            // An updater that ignores the old value turns AddOrUpdate into a plain overwrite: a
            // second load for the same server id discards the first.
            SourceList.AddOrUpdate(
                SnmpManagementProcessor.GetEwsServerDataAdapter.ServerId,
                Sources,
                (key, val) => Sources);

            // The lists are swapped by reference, not cleared, so code already holding the old
            // lists keeps seeing them unchanged.
            ServerList = SERVERS;
            SourceOIDList = OIDS;
        }
        #endregion

        #region getSourceObjectListJson
        /// <summary>
        /// DeviceName and ServerIP come from the device and all other fields from each OID entry; a
        /// device with 3 OIDs adds 3 sources and puts its IP 3 times into ServerList.
        /// </summary>
        public static void getSourceObjectListJson(Devices devices)
        {
            List<SourceObject> Sources = new List<SourceObject>();
            List<string> OIDS = new List<string>();
            List<string> SERVERS = new List<string>();

            foreach (DeviceJson device in devices.DevicesJson)
            {
                // Devices without an OIDS list are skipped and add nothing to any of the three
                // lists.
                if (device.OIDS != null)
                {
                    foreach (DeviceOidsJson doids in device.OIDS)
                    {
                        Sources.Add(new SourceObject()
                        {
                            DeviceName = device.SourceName,
                            OID = doids.OID,
                            ValueType = doids.ValueType,
                            ServerIP = device.IP,
                            Version = doids.Version.ToString() ?? "2",
                            User = doids.User,
                            AuthPass = doids.AuthPass,
                            PrivPass = doids.PrivPass,
                            SecurityLevel = doids.SecurityLevel,
                            AuthMode = doids.AuthModeString,
                            PrivMode = doids.PrivModeString,
                            Community = doids.Community,
                            FriendlyName = doids.FriendlyName,
                            DeviceFriendlyName = doids.DeviceFriendlyName,
                        });
                        SERVERS.Add(device.IP);
                        OIDS.Add(doids.OID);
                    }
                }

            }
            SourceList.AddOrUpdate(
                SnmpManagementProcessor.GetEwsServerDataAdapter.ServerId,
                Sources,
                (key, val) => Sources);
            ServerList = SERVERS;
            SourceOIDList = OIDS;
        }
        #endregion

        #region SNMP_ServerPara
        /// <summary>
        /// Only the community is taken from OIDS[0], so all entries must share one community
        /// string. Returns one packet per batch, in order, or null after logging if any step
        /// throws; an empty list throws on OIDS[0] and so also yields null.
        /// </summary>
        public static List<SnmpV2Packet> SNMP_ServerParaSingle(string IP, List<DeviceOidsJson> OIDS)
        {
            UdpTarget target = null;
            try
            {
                List<SnmpV2Packet> results = new List<SnmpV2Packet>();
                AgentParameters param = new AgentParameters(new OctetString(OIDS[0].Community));
                param.Version = SnmpVersion.Ver2;
                IpAddress peer = new IpAddress(IP);
                // Port 161, a 2000 ms timeout and one retry, in SnmpSharpNet's UdpTarget(peer,
                // port, timeout, retry) order.
                target = new UdpTarget((IPAddress)peer, 161, 2000, 1);
                Pdu pdu = new Pdu(PduType.Get);
                // GetNumberofOids must be at least 1, or j never advances. With 5 OIDs and a batch
                // size of 2, the loop sends three PDUs holding OIDs 0 and 1, 2 and 3, then 4.
                int numofoids = SnmpManagementProcessor.GetNumberofOids;
                for (int j = 0; j < OIDS.Count; j += numofoids)
                {
                    // The same Pdu is reused, so the previous batch's OIDs must be cleared first
                    // or they would be requested again.
                    pdu.VbList.Clear();
                    // The i < OIDS.Count check trims the last batch when the count is not a
                    // multiple of the batch size.
                    for (int i = j; i <= j + (numofoids - 1); i++)
                    { if (i < OIDS.Count) { pdu.VbList.Add(OIDS[i].OID); } }
                    SnmpV2Packet _result = (SnmpV2Packet)target.Request(pdu, param);
                    results.Add(_result);

                }
                target.Dispose();
                return results;

            }
            catch (Exception ex)
            {
                // target is still null when the failure came before it was built, such as OIDS[0]
                // on an empty list, hence the null-conditional call.
                target?.Dispose();
                LogCategory.Processor.LogError("Device Offline - " + IP + " :: exception - " + ex);
                // One failed batch discards the batches already collected, since the whole call
                // returns null.
                return null;
            }
        }

        /// <summary>
        /// Single-OID SNMPv2 get. Exceptions are not caught here and reach the caller; the target
        /// is disposed either way.
        /// </summary>
        public static SnmpV2Packet SNMP_ServerParaSingle(string IP, string OID, string Community)
        {


            AgentParameters param = new AgentParameters(new OctetString(Community));
            param.Version = SnmpVersion.Ver2;
            IpAddress peer = new IpAddress(IP);
            UdpTarget target = new UdpTarget((IPAddress)peer, 161, 2000, 1);
            Pdu pdu = new Pdu(PduType.Get);
            pdu.VbList.Add(OID);

            SnmpV2Packet result;
            try
            {
                result = (SnmpV2Packet)target.Request(pdu, param);
            }
            finally
            {
                target.Dispose();
            }

            return result;

        }

        /// <summary>
        /// Returns null after logging if discovery fails or the request throws; otherwise it
        /// returns the last packet received, which can still be a Report. AuthMode and PrivMode are
        /// enums of the kind that authMode and PrivMode below return.
        /// </summary>
        public static SnmpV3Packet SNMP_ServerParaSingleV3(string IP, string OID, string PrivPass, string AuthPass, string Community, AuthenticationDigests AuthMode, PrivacyProtocols PrivMode, string User)
        {
            OctetString authKey = new OctetString("public");
            if (Community != null) { authKey = new OctetString(Community); }
            SecureAgentParameters param = new SecureAgentParameters();
            IpAddress peer = new IpAddress(IP);
            UdpTarget target = new UdpTarget((IPAddress)peer, 161, 2000, 1);
            // Discovery must run before authPriv and the Get, because it fills param with the
            // agent's engine values that the secured request needs.
            if (!target.Discovery(param))
            {
                Logger.LogError(LogCategory.Processor, "SNMP device discovery failed , unable to continue");
                target.Close();
                return null;
            }
            // Set SNMPv3 parameters
            param.authPriv(User, AuthMode, AuthPass, PrivMode, PrivPass);

            Pdu pdu = new Pdu(PduType.Get);
            pdu.VbList.Add(OID);
            try
            {
                SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, param);
                // A Report PDU that carries one of these usmStats OIDs makes the request be sent
                // again, at most UsmReportResends times, with the engine values the report brought.
                // Any other Report, or the last one, ends the loop and is returned to the caller
                // as-is.
                int resends = 0;
                // The counter is compared before it is incremented: with a limit of 2 the check
                // passes at 0 and 1 and fails at 2, so a device that keeps reporting gets three
                // requests in all.
                while (result.Pdu.Type == PduType.Report && resends++ < UsmReportResends)
                {
                    Logger.LogDebug(LogCategory.Processor, $"Type of result PDU is : {result.Pdu.Type} and OID is {result.Pdu.VbList[0].Oid}");
                    if (result.Pdu.VbList.FirstOrDefault(o => o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.4.0"
                                            || o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.3.0"
                                            || o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.2.0") != null)
                    {
                        result = (SnmpV3Packet)target.Request(pdu, param);
                    }
                    else
                    {
                        break;
                    }

                }

                target.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                // A timeout and a reply that is not a v3 packet both end here and return null, the
                // same as a failed discovery, so callers cannot tell these cases apart.
                Logger.LogError(LogCategory.Processor, "Error when trying to get SNMP value" + ex.Message);
                target.Dispose();
                return null;
            }


        }

        /// <summary>
        /// Batched v3 get that takes one set of credentials from OID[0] for every entry and batches
        /// OIDs the same way as the v2 list overload, but with a 10000 ms timeout. A Report that
        /// persists after the resends goes into the results unchanged, so callers must check each
        /// packet's PDU type.
        /// </summary>
        public static List<SnmpV3Packet> SNMP_ServerParaSingleV3(string IP, List<DeviceOidsJson> OID)
        {

            try
            {
                List<SnmpV3Packet> results = new List<SnmpV3Packet>();
                OctetString authKey = new OctetString("public");
                if (OID[0].Community != null) { authKey = new OctetString(OID[0].Community); }
                SecureAgentParameters param = new SecureAgentParameters();

                IpAddress peer = new IpAddress(IP);
                UdpTarget target = new UdpTarget((IPAddress)peer, 161, 10000, 1);
                // Discovery failure returns null without a log entry, unlike the single-OID
                // version.
                if (!target.Discovery(param))
                {
                    target.Close();
                    return null;
                }
                // Set SNMPv3 parameters
                param.authPriv(OID[0].User, OID[0].AuthMode, OID[0].AuthPass, OID[0].PrivMode, OID[0].PrivPass);
                Pdu pdu = new Pdu(PduType.Get);
                int numofoids = SnmpManagementProcessor.GetNumberofOids;
                for (int j = 0; j < OID.Count; j += numofoids)
                {
                    pdu.VbList.Clear();
                    for (int i = j; i <= j + (numofoids - 1); i++)
                    { if (i < OID.Count) { pdu.VbList.Add(OID[i].OID); } }
                    try
                    {
                        SnmpV3Packet _result = (SnmpV3Packet)target.Request(pdu, param);
                        int resends = 0;
                        // The same resend rule as the single-OID method, applied per batch, so
                        // each batch gets its own limit of two resends.
                        while (_result.Pdu.Type == PduType.Report && resends++ < UsmReportResends)
                        {
                            if (_result.Pdu.VbList.FirstOrDefault(o => o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.4.0"
                                             || o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.3.0"
                                             || o.Oid.ToString() == "1.3.6.1.6.3.15.1.1.2.0") != null)
                            {
                                _result = (SnmpV3Packet)target.Request(pdu, param);
                            }
                            else
                            {
                                break;
                            }

                        }
                        results.Add(_result);
                    }
                    catch (Exception ex)
                    {
                        // A failure in any batch disposes the target and returns null, dropping
                        // the batches already in results.
                        LogCategory.Processor.LogError("Device Offline - " + IP + " :: exception - " + ex);
                        target.Dispose();
                        return null;
                    }
                }

                target.Dispose();
                return results;

            }
            catch (Exception ex)
            {
                // Reached for failures during setup and discovery, such as indexing OID[0] of an
                // empty list.
                LogCategory.Processor.LogError("Device Offline - " + IP + " :: exception - " + ex);
                return null;
            }

        }

        /// <summary>
        /// A failed discovery returns null, while a request that throws is logged and rethrown as
        /// ArgumentException with parameter name "Value". The value text is converted according to
        /// type before it is sent.
        /// </summary>
        public static SnmpV3Packet SNMP_ServerParaSingleV3Set(string IP, string OID, string PrivPass, string AuthPass, string Community, AuthenticationDigests AuthMode, PrivacyProtocols PrivMode, string User, string type, string value)
        {
            OctetString authKey = new OctetString("public");
            if (Community != null) { authKey = new OctetString(Community); }

            SecureAgentParameters param = new SecureAgentParameters();
            IpAddress peer = new IpAddress(IP);
            UdpTarget target = new UdpTarget((IPAddress)peer, 161, 2000, 1);
            if (!target.Discovery(param))
            {
                LogCategory.Processor.LogError("SNMP device discovery failed , unable to continue");
                target.Close();
                return null;
            }
            // Set SNMPv3 parameters
            param.authPriv(User, AuthMode, AuthPass, PrivMode, PrivPass);

            Pdu pdu = new Pdu(PduType.Set);
            Oid nextOid = new Oid(OID);
            // type is compared in lower case, so "INT" and "Integer" both select Integer32; a null
            // type throws before any request is sent.
            if (type.ToLower() == "int" || type.ToLower() == "integer")
            {
                Integer32 int32 = new Integer32(value);
                pdu.VbList.Add(nextOid, int32);
            }
            else if (type.ToLower() == "double")
            {
                // "double" is sent as Gauge32 and "bool" as an Integer32 TruthValue (true 1, false
                // 2; a number is sent as it is). Any other type, including "datetime", is sent as
                // an OctetString built from the raw text.
                Gauge32 g32 = new Gauge32(value);
                pdu.VbList.Add(nextOid, g32);
            }
            else if (type.ToLower() == "bool")
            {
                // For "True", TryParse yields true and the Integer32 is built from "1"; for "7",
                // TryParse fails and "7" itself is parsed.
                Integer32 truth = new Integer32(bool.TryParse(value, out bool b) ? (b ? "1" : "2") : value);
                pdu.VbList.Add(nextOid, truth);
            }
            else if (type.ToLower() == "datetime")
            {
                OctetString o = new OctetString(value);
                pdu.VbList.Add(nextOid, o);

            }
            else
            {
                OctetString o = new OctetString(value);
                pdu.VbList.Add(nextOid, o);
            }

            // Make SNMP request
            try
            {
                // An error status from the agent does not throw here; it comes back inside the
                // returned packet for the caller to read.
                SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, param);
                target.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                LogCategory.Processor.LogError("Error when trying to set SNMP value" + ex.Message);
                target.Dispose();

                throw new ArgumentException("Error when trying to set SNMP value" + ex.Message, "Value");
            }
        }

        /// <summary>
        /// v2c counterpart of the v3 set, with no discovery step; the community defaults to
        /// "public" when null. Values are converted by type just as in the v3 set, and a request
        /// that throws is logged and rethrown as ArgumentException.
        /// </summary>
        public static SnmpV2Packet SNMP_ServerParaSingleV2Set(string IP, string OID, string Community, string type, string value)
        {
            OctetString authKey = new OctetString("public");
            if (Community != null) { authKey = new OctetString(Community); }
            // Create SNMPv2 security parameters
            AgentParameters param = new AgentParameters(authKey);
            param.Version = SnmpVersion.Ver2;
            IpAddress peer = new IpAddress(IP);
            UdpTarget target = new UdpTarget((IPAddress)peer, 161, 2000, 1);
            Oid nextOid = new Oid(OID);
            Pdu pdu = new Pdu(PduType.Set);
            if (type.ToLower() == "int" || type.ToLower() == "integer")
            {
                Integer32 int32 = new Integer32(value);
                pdu.VbList.Add(nextOid, int32);
            }
            else if (type.ToLower() == "double")
            {
                Gauge32 g32 = new Gauge32(value);
                pdu.VbList.Add(nextOid, g32);
            }
            else if (type.ToLower() == "bool")
            {
                Integer32 truth = new Integer32(bool.TryParse(value, out bool b) ? (b ? "1" : "2") : value);
                pdu.VbList.Add(nextOid, truth);
            }
            else if (type.ToLower() == "datetime")
            {
                OctetString o = new OctetString(value);
                pdu.VbList.Add(nextOid, o);

            }
            else
            {
                OctetString o = new OctetString(value);
                pdu.VbList.Add(nextOid, o);
            }

            // Make SNMP request
            try
            {
                SnmpV2Packet result = (SnmpV2Packet)target.Request(pdu, param);
                target.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                LogCategory.Processor.LogError("SNMP v2 set Error: {0}", ex.Message);
                target.Dispose();
                throw new ArgumentException("Error when trying to set value" + ex.Message, "Value");
            }


        }
        #endregion

        #region SNMPMapping
        /// <summary>
        /// Returns the Description of the first ValueList entry whose ID equals itemName exactly,
        /// with case-sensitive matching.
        /// </summary>
        public static string SNMPMapping(string itemName)
        {
            return SnmpManagementProcessor.ValueList.FirstOrDefault(x => x.ID == itemName).Description;
        }
        #endregion

        #region AuthMode
        /// <summary>
        /// Matches "md5" or "sha1" in any case; any other text, such as "sha256", gives
        /// AuthenticationDigests.None, and a null string throws on ToLower.
        /// </summary>
        public static AuthenticationDigests authMode(string authstring)
        {
            if (authstring.ToLower() == "md5") { return AuthenticationDigests.MD5; }
            else if (authstring.ToLower() == "sha1") { return AuthenticationDigests.SHA1; }
            else { return AuthenticationDigests.None; }
        }

        #endregion

        #region PrivMode
        /// <summary>
        /// Accepts "des", "aes128", "aes192", "aes256" and "tripledes" in any case; anything else,
        /// including plain "aes", maps to PrivacyProtocols.None.
        /// </summary>
        public static PrivacyProtocols PrivMode(string privString)
        {
            if (privString.ToLower() == "des") { return PrivacyProtocols.DES; }
            else if (privString.ToLower() == "aes128") { return PrivacyProtocols.AES128; }
            else if (privString.ToLower() == "aes192") { return PrivacyProtocols.AES192; }
            else if (privString.ToLower() == "aes256") { return PrivacyProtocols.AES256; }
            else if (privString.ToLower() == "tripledes") { return PrivacyProtocols.TripleDES; }
            else { return PrivacyProtocols.None; }
        }
        #endregion
    }
}
