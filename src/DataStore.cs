/*
 * Stores each processor's device list and each server's friendly-name list as encrypted JSON in
 * processor values, and turns device credential records into SNMPv3 user entries. Device lists go
 * through a shared in-memory cache. GetDevices fills the cache from storage the first time a name
 * is asked for. SaveDevices writes to storage and then replaces the cached entry, so reads after a
 * save get the saved object without decrypting again. Friendly names are not cached and are
 * decrypted on every read. ConvertToPeers builds the user list that FindPeer later searches.
 */
using Mongoose.Common;
using Mongoose.Common.Data;
using Mongoose.Process;
using SnmpSharpNet;
using SNMPToEWS;
using SNMPToEWS.EwsServe;
using SxL.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using BRARETIA.SNMPToEWS;
using BRARETIA.SnmpToEws.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRARETIA.SnmpToEws
{
    public abstract class DataStore : Processor
    {
        #region Devices
        public Devices GetDevices(string processorName)
        {
            // The cache is created on first use, here or in SaveDevices, whichever runs first.
            if (InMemoryProcessorValues.PvDictItems == null)
                InMemoryProcessorValues.PvDictItems = new ConcurrentDictionary<string, Devices>();
            // Storage is read only when the name is not cached yet; a cached entry, even a null
            // one, is returned as it is.
            if (!InMemoryProcessorValues.PvDictItems.ContainsKey(processorName))
            {
                // Looking up a missing key creates and saves an empty processor value, so the
                // first read for a new processor leaves a stored record behind.
                var pv = FindOrCreateProcessorValue(processorName, "SNMPToEWS Processor");
                var jss = new JavaScriptSerializer();
                //if json value from database is null result_devices will be set to null
                var result_devices = string.IsNullOrEmpty(pv.Value) ? null : jss.Deserialize<Devices>(Decrypt(pv.Value));
                // A null result is cached too, so later calls return null without reading storage
                // again until SaveDevices replaces the entry.
                InMemoryProcessorValues.PvDictItems.AddOrUpdate(processorName, result_devices, (key, val) => { return result_devices; });
            }
            // Callers get the cached instance itself, shared by everyone asking for the same name.
            InMemoryProcessorValues.PvDictItems.TryGetValue(processorName, out Devices result);
            return result;
        }
        
        public void SaveDevices(Devices item, string processorName)
        {
            // Serializing happens first, so if it throws, neither storage nor the cache is
            // changed.
            var strjson = item.ToJSON();
            Logger.LogDebug(LogCategory.Processor, $"Saving devices for {processorName}");
            var pv = FindOrCreateProcessorValue(processorName, "SNMPToEWS Processor");
            pv.Value = DataStore.Crypt(strjson);
            ProcessorValueSource.Save();
            if (InMemoryProcessorValues.PvDictItems == null)
                InMemoryProcessorValues.PvDictItems = new ConcurrentDictionary<string, Devices>();
            // The caller's object becomes the cache entry, so later changes to it show up in
            // GetDevices without another save.
            InMemoryProcessorValues.PvDictItems.AddOrUpdate(processorName, item, (key, val) => { return item; });
        }
        #endregion
        #region FriendlyNames
        public FriendlyNames GetFriendlyNames(string ewsServerId)
        {
            // The "Friendly_" prefix keeps these keys apart from the plain processor-name keys
            // used for device lists.
            var pv = FindOrCreateProcessorValue($"Friendly_{ewsServerId}", "SNMPToEWS Processor");
            var jss = new JavaScriptSerializer();
            // Returns null, not an empty list, when nothing has been saved for the server yet.
            if (!string.IsNullOrEmpty(pv.Value))
                return jss.Deserialize<FriendlyNames>(Decrypt(pv.Value));
            return null;
        }
        public void SaveFriendlyNames(FriendlyNames item, string ewsServerId)
        {
            var strjson = item.ToJSON();
            Logger.LogDebug(LogCategory.Processor, strjson);
            var pv = FindOrCreateProcessorValue($"Friendly_{ewsServerId}", "SNMPToEWS Processor");
            pv.Value = DataStore.Crypt(strjson);
            ProcessorValueSource.Save();
        }
        #endregion
        #region Helpers
        protected ProcessorValue FindOrCreateProcessorValue(string key, string group = null, string aggregate = null)
        {
            // A null group or aggregate acts as a wildcard, so the first item with the key matches
            // whatever that field holds.
            var result = ProcessorValueSource.Items.FirstOrDefault(x => x.Key == key && (group == null || x.Group == group) && (aggregate == null || x.Aggregate == aggregate));
            if (result == null)
            {
                result = new ProcessorValue { Key = key, Group = group, Aggregate = aggregate };
                // The new item is saved at once, so it exists in storage even if the caller never
                // assigns a value.
                ProcessorValueSource.Add(result);
                ProcessorValueSource.Save();
            }
            return result;
        }
        /// <summary>
        /// Uses DPAPI with LocalMachine scope and no extra entropy, so the Base64 text can be
        /// decrypted on the same machine but not on another.
        /// </summary>
        public static string Crypt(string text)
        {
            // UTF-16 bytes are encrypted, so Decrypt must decode with Encoding.Unicode to
            // round-trip.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(text), null, DataProtectionScope.LocalMachine));
        }
        public static string Decrypt(string text)
        {
            // Reverses Crypt in order: Base64 decode, unprotect, then UTF-16 decode; input that is
            // not Base64, or that was protected on another machine, makes this throw.
            return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
        }
        #endregion
        #region USMPeers
        /// <summary>
        /// Adds one peer per device, in list order. An "auth priv" device whose auth or privacy
        /// mode fits no branch adds nothing.
        /// </summary>
        public static List<USMPeer> ConvertToPeers(List<SourceDevice> devices)
        {
            var listUsmPeers = new List<USMPeer>();
            foreach (var device in devices)
            {
                // Matching ignores case; a null SecurityLevel throws here.
                switch (device.SecurityLevel.ToLower())
                {
                    case "auth priv":
                        // MD5 must match exactly, while SHA is picked by a substring test, and
                        // every SHA match uses SHA1.
                        if (device.AuthMode.ToLower() == "md5")
                        {
                            // DES must match exactly, while AES sizes are found by substring, so
                            // "aes128-cfb" selects AES128.
                            if (device.PrivMode.ToLower() == "des")
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.MD5, new OctetString(device.AuthPass), PrivacyProtocols.DES, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes128"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.MD5, new OctetString(device.AuthPass), PrivacyProtocols.AES128, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes192"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.MD5, new OctetString(device.AuthPass), PrivacyProtocols.AES192, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes256"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.MD5, new OctetString(device.AuthPass), PrivacyProtocols.AES256, new OctetString(device.PrivPass)));
                            }
                        }
                        else if (device.AuthMode.ToLower().Contains("sha"))
                        {
                            if (device.PrivMode.ToLower() == "des")
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.SHA1, new OctetString(device.AuthPass), PrivacyProtocols.DES, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes128"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.SHA1, new OctetString(device.AuthPass), PrivacyProtocols.AES128, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes192"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.SHA1, new OctetString(device.AuthPass), PrivacyProtocols.AES192, new OctetString(device.PrivPass)));
                            }
                            else if (device.PrivMode.ToLower().Contains("aes256"))
                            {
                                listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.SHA1, new OctetString(device.AuthPass), PrivacyProtocols.AES256, new OctetString(device.PrivPass)));
                            }
                        }
                        break;
                    // Any auth mode other than exactly "md5", including empty text, falls to SHA1.
                    case "auth nopriv":
                        if (device.AuthMode.ToLower() == "md5")
                            listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.MD5, new OctetString(device.AuthPass)));
                        else
                            listUsmPeers.Add(new USMPeer(new OctetString(device.EngineID), new OctetString(device.User), AuthenticationDigests.SHA1, new OctetString(device.AuthPass)));
                        break;
                    case "noauth nopriv":
                        // Without security only the user name is kept, and null is passed as the
                        // engine id; unknown levels below are treated the same way.
                        listUsmPeers.Add(new USMPeer(null, new OctetString(device.User)));
                        break;
                    default:
                        listUsmPeers.Add(new USMPeer(null, new OctetString(device.User)));
                        break;
                }
            }
            return listUsmPeers;
        }
        /// <summary>
        /// Searches in two passes and returns the first hit in list order. The first pass needs the
        /// engine id and security name to both match as text. The second pass takes any peer with
        /// the same security name, and also runs when the engine id is given but matches nothing.
        /// Example: with peers [(E1, bob), (E2, bob)], a request for (E2, bob) gives the second
        /// peer, and (E3, bob) falls back to the first.
        /// </summary>
        public static USMPeer FindPeer(OctetString engineId, OctetString securityName, List<USMPeer> _usmPeers)
        {
            // Find matching Usm User
            if (engineId != null)
            {
                foreach (var peer in _usmPeers)
                {
                    if (peer.EngineId.ToString() == engineId.ToString() && peer.SecurityName.ToString() == securityName.ToString())
                        return peer;
                }
            }
            // If engine id doesn't match or engine id is null return generic by security name
            foreach (var peer in _usmPeers)
            {
                if (peer.SecurityName.ToString() == securityName.ToString())
                    return peer;
            }

            // in not found return null
            return null;
        }
        #endregion
    }
}
