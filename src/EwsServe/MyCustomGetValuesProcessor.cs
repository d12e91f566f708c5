/*
 * Serves EWS value reads from SNMP devices. An item id of the form IP/OID is matched against a
 * device list that is stored encrypted per server id in the processor value source.
 * RetrieveValueItem decrypts and loads that list into the shared in-memory dictionary once.
 * RetrieveOidResult then polls a device for each SNMP version only while this instance holds no
 * packets for its IP, and answers later ids from those cached packets. Each poll records whether
 * the device answered and writes the whole list back through SaveDevices; any failure becomes a
 * Bad value of "0".
 */
using BRARETIA.SnmpToEws.Objects;
using Mongoose.Common.Data;
using Mongoose.Ews.Server;
using Mongoose.Ews.Server.Processor;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using SnmpSharpNet;
using Ews.Common;
using Ews.Server.Contract;
using Mongoose.Ews.Server.Data;
using System.ServiceModel;
using Ews.Server.Contract.Processor;
using Mongoose.Common;
using System.Security.Cryptography;
using Oid = SnmpSharpNet.Oid;

namespace BRARETIA.SNMPToEWS.EwsServe
{
    public class MyCustomGetValuesProcessor : MongooseGetValuesProcessor
    {
        /// <summary>
        /// Per-instance caches of poll responses keyed by device IP; a null list stored here marks
        /// a device that gave no result, and this instance does not poll it again.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<string, List<SnmpV2Packet>> Version2DevicesItems = new System.Collections.Concurrent.ConcurrentDictionary<string, List<SnmpV2Packet>>();
        System.Collections.Concurrent.ConcurrentDictionary<string, List<SnmpV3Packet>> Version3DevicesItems = new System.Collections.Concurrent.ConcurrentDictionary<string, List<SnmpV3Packet>>();

        protected override bool IsValidId(string id)
        {
            return (id == "NotInDatabase") || base.IsValidId(id);  // we support our non-DB item, as well as existing when item is in the user configuration
        }

        protected override ValueTypeStateful RetrieveValueItem(string item)
        {
            try
            {
                Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Retrieve Value Item - {item}");
                // Default reply used when no device list exists for this server id.
                ValueTypeStateful returnitem = new ValueTypeStateful { Id = item, State = EwsValueStateEnum.Bad.ToEwsString(), Value = "0" };
                // Loads the device list on the first read for this server id; an empty stored
                // value caches null, so later reads return Bad without rereading the source until
                // the entry is replaced.
                if (!InMemoryProcessorValues.PvDictItems.ContainsKey(DataAdapter.ServerId))
                {
                    var PvDetails = ProcessorValueSource.Items.FirstOrDefault(x => x.Key == DataAdapter.ServerId);
                    var serializer = new JavaScriptSerializer();
                    var PvDictItem = string.IsNullOrEmpty(PvDetails.Value) ? null : serializer.Deserialize<Devices>(Decrypt(PvDetails.Value));
                    InMemoryProcessorValues.PvDictItems.AddOrUpdate(DataAdapter.ServerId, PvDictItem, (key, val) => PvDictItem);
                    Logger.LogInfo("Created Dictionary for Server ID - " + DataAdapter.ServerId);
                }
                InMemoryProcessorValues.PvDictItems.TryGetValue(DataAdapter.ServerId, out Devices PvDevices);
                if (PvDevices == null) { return returnitem; }
                Vb returnVbresult = RetrieveOidResult(item, PvDevices);
                // A null binding gives Bad with "0"; otherwise the binding's value text is
                // returned as Good.
                return returnVbresult != null ? new ValueTypeStateful { Id = item, State = EwsValueStateEnum.Good.ToEwsString(), Value = returnVbresult?.Value.ToString() } : new ValueTypeStateful { Id = item, State = EwsValueStateEnum.Bad.ToEwsString(), Value = "0" };
            }
            catch (Exception ex) { Logger.LogError("Failed to load items :: " + ex); return new ValueTypeStateful { Id = item, State = EwsValueStateEnum.Bad.ToEwsString(), Value = "0" }; }
        }

        public Vb RetrieveOidResult(string item, Devices pvDevices)
        {
            try
            {
                Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Retrieve OID Result operation - {item}");
                // Starts non-null: when the OID is listed under neither version, this empty Vb is
                // returned instead of null, so the caller does not take its null-to-Bad path for
                // it.
                Vb returnvb = new Vb();
                // The part before the first slash selects the device and the second part is the
                // OID; an id without a slash throws on container[1], and the catch returns null.
                var container = item.Split('/');
                var DeviceItem = pvDevices != null ? pvDevices.DevicesJson.FirstOrDefault(device => device.IP == container[0]) : null;
                var Version2Oids = DeviceItem != null ? DeviceItem.OIDS.Where(x => x.Version == 2).ToList() : null;
                var Version3Oids = DeviceItem != null ? DeviceItem.OIDS.Where(x => x.Version == 3).ToList() : null;
                // Polls only when this instance holds no version 3 packets for the IP and the
                // device lists version 3 OIDs, passing all of them to one call.
                if (!Version3DevicesItems.ContainsKey(container[0]) && Version3Oids?.Count > 0)
                {
                    Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Fecthing version 3 device OIDS");
                    var ip = container[0];
                    var result = SNMPPolling.SNMP_ServerParaSingleV3(ip, Version3Oids);
                    // A null poll result marks the device offline; the null list is still cached
                    // below, so OID lookups for this IP then return null.
                    DeviceItem.DeviceOffline = result == null;
                    SaveDevices(pvDevices);
                    Version3DevicesItems.AddOrUpdate(container[0], result, (key, val) => result);
                }
                // Same step for version 2, so a device with OIDs of both versions is polled twice,
                // once per version.
                if (!Version2DevicesItems.ContainsKey(container[0]) && Version2Oids?.Count > 0)
                {
                    Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Fetching version 2 device OIDS");
                    var ip = container[0];
                    var result = SNMPPolling.SNMP_ServerParaSingle(ip, Version2Oids);
                    DeviceItem.DeviceOffline = result == null;
                    SaveDevices(pvDevices);
                    Version2DevicesItems.AddOrUpdate(container[0], result, (key, val) => result);
                }
                Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Checking the Device - {container[0]} OIDS - {DeviceItem?.OIDS.Count}");
                // Version 2 is checked first, so an OID listed under both versions is read from
                // the version 2 packets.
                var Version2Oid = Version2Oids?.FirstOrDefault(x => x.OID == container[1]);
                var Version3Oid = Version3Oids?.FirstOrDefault(x => x.OID == container[1]);
                if (Version2Oid != null)
                {
                    Version2DevicesItems.TryGetValue(container[0], out List<SnmpV2Packet> PvSnmpResult);
                    if (PvSnmpResult == null) { return null; }
                    // Finds the response packet that holds the OID, then picks the binding whose
                    // OID text equals the id part exactly.
                    SnmpV2Packet packet = PvSnmpResult?.FirstOrDefault(x => x.Pdu.VbList.ContainsOid(new Oid(container[1])));
                    returnvb = packet?.Pdu.VbList.FirstOrDefault(x => x.Oid.ToString() == container[1]);
                }
                else if (Version3Oid != null)
                {
                    Version3DevicesItems.TryGetValue(container[0], out List<SnmpV3Packet> PvSnmpResult);
                    if (PvSnmpResult == null) { return null; }
                    SnmpV3Packet packet = PvSnmpResult?.FirstOrDefault(x => x.Pdu.VbList.ContainsOid(new Oid(container[1])));
                    returnvb = packet?.Pdu.VbList.FirstOrDefault(x => x.Oid.ToString() == container[1]);
                }
                Logger.LogDebug(Mongoose.Common.LogCategory.Processor, $"Returning OID result - {returnvb?.Oid} :: {returnvb?.Value}");
                return returnvb;
            }
            catch (Exception ex) { Logger.LogError("Failed to retrieve oid result :: " + ex); return null; }
        }

        /// <summary>
        /// Reverses Crypt: Base64 text to bytes, DPAPI unprotect with machine scope and no extra
        /// entropy, then UTF-16 decode; only the same machine can decrypt it, and malformed input
        /// throws.
        /// </summary>
        public static string Decrypt(string text)
        {
            return System.Text.Encoding.Unicode.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(text),
            null,
            DataProtectionScope.LocalMachine
            ));
        }

        /// <summary>
        /// Serializes the full list, replaces the stored encrypted value for this server id and
        /// saves it, then refreshes the in-memory entry so later reads see the new offline flags.
        /// </summary>
        public void SaveDevices(Devices item)
        {
            string PvKeyValue = item.ToJSON();

            // the json holds device credentials, so only the server id is logged
            Logger.LogDebug(LogCategory.Processor, "Saving devices for Server ID - " + DataAdapter.ServerId);

            // update the processor's stored value
            var PvItem = ProcessorValueSource.Items.FirstOrDefault(x => x.Key == DataAdapter.ServerId);
            PvItem.Value = Crypt(PvKeyValue);
            ProcessorValueSource.Save(); // persist to database
            if (InMemoryProcessorValues.PvDictItems == null) InMemoryProcessorValues.PvDictItems = new System.Collections.Concurrent.ConcurrentDictionary<string, Devices>();
            InMemoryProcessorValues.PvDictItems.AddOrUpdate(DataAdapter.ServerId, item, (key, val) => item);
        }

        /// <summary>
        /// Produces Base64 text of UTF-16 bytes, protected with LocalMachine scope, which is the
        /// format Decrypt reverses.
        /// </summary>
        public static string Crypt(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                                              System.Text.Encoding.Unicode.GetBytes(text),
                                              null,
                                              DataProtectionScope.LocalMachine
                                              ));
        }
    }
}
