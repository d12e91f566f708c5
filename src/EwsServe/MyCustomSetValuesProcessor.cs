/*
 * Writes an EWS value to an SNMP device and accepts it only when the device confirms it. The
 * IP/OID id is matched against the device list, which is decrypted and deserialized from the
 * processor value source on every call. The OID's Version chooses a v2 set with its community or a
 * v3 set with its user and auth/priv settings. When the response carries the OID with exactly the
 * requested text, the base processor records the value; a missing device, OID or confirmation
 * throws a COMException.
 */
using BRARETIA.SnmpToEws.Objects;
using Mongoose.Common.Data;
using Mongoose.Ews.Server;
using Mongoose.Ews.Server.Processor;
using SxL.Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using SnmpSharpNet;
using Ews.Server.Contract;
using Mongoose.Ews.Server.Data;
using System.ServiceModel;
using Ews.Server.Contract.Processor;
using Mongoose.Common;
using System.Security.Cryptography;

namespace BRARETIA.SNMPToEWS.EwsServe
{
    public class MyCustomSetValuesProcessor : MongooseSetValuesProcessor
    {
        protected override ResultType SetValue(ValueTypeStateless item)
        {
            Logger.LogDebug(Mongoose.Common.LogCategory.Testing, "Just entered the custom set value code");
            var PvDetails = ProcessorValueSource.Items.FirstOrDefault(x => x.Key == DataAdapter.ServerId);
            var serializer = new JavaScriptSerializer();
            var PvDictItem = string.IsNullOrEmpty(PvDetails.Value) ? null : serializer.Deserialize<Devices>(Decrypt(PvDetails.Value));
            var container = item.Id.Split('/');
            // With no stored device list, the value goes to the base processor without any SNMP
            // set.
            if (PvDictItem == null) { return base.SetValue(item); }
            var DeviceItem = PvDictItem.DevicesJson.FirstOrDefault(x => x.IP == container[0]);
            if (DeviceItem != null)
            {
                var DeviceOidItem = DeviceItem.OIDS.FirstOrDefault(x => x.OID == container[1]);
                if (DeviceOidItem != null)
                {
                    // Any version other than 2 takes the v3 path.
                    if (DeviceOidItem.Version == 2)
                    {
                        try
                        {
                            var v2PacketResult = SNMPPolling.SNMP_ServerParaSingleV2Set(DeviceItem.IP, DeviceOidItem.OID, DeviceOidItem.Community, DeviceOidItem.ValueType, item.Value);
                            var SetResult = v2PacketResult.Pdu.VbList.FirstOrDefault(x => x.Oid.ToString() == container[1]);
                            if (SetResult != null)
                            {
                                // Plain string comparison: a request of "1" passes only if the
                                // device returns the text "1"; a reply such as "1.0" fails and
                                // falls through to the throw.
                                if (item.Value == SetResult.Value.ToString())
                                {
                                    return base.SetValue(item);
                                }
                            }
                        }
                        catch (Exception e) { throw new COMException("Value could not be set over SNMP"); }
                    }
                    else
                    {
                        try
                        {
                            var v3PacketResult = SNMPPolling.SNMP_ServerParaSingleV3Set(DeviceItem.IP, DeviceOidItem.OID, DeviceOidItem.PrivPass, DeviceOidItem.AuthPass, DeviceOidItem.Community, DeviceOidItem.AuthMode, DeviceOidItem.PrivMode, DeviceOidItem.User, DeviceOidItem.ValueType, item.Value);
                            var SetResult = v3PacketResult.Pdu.VbList.FirstOrDefault(x => x.Oid.ToString() == container[1]);
                            if (SetResult != null)
                            {
                                if (item.Value == SetResult.Value.ToString())
                                {
                                    return base.SetValue(item);
                                }
                            }
                        }
                        catch (Exception e) { throw new COMException("Value could not be set over SNMP"); }
                    }
                }
            }
            // Reached for an unknown IP or OID, a response without the OID, or a value mismatch;
            // exceptions inside the set calls are turned into this same message.
            throw new COMException("Value could not be set over SNMP");
        }

        /// <summary>
        /// Same machine-scope DPAPI reversal as the get processor's Decrypt, with no in-memory
        /// caching of the result.
        /// </summary>
        public static string Decrypt(string text)
        {
            return System.Text.Encoding.Unicode.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(text),
            null,
            DataProtectionScope.LocalMachine
            ));
        }

    }
}
