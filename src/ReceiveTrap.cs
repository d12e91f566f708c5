/*
 * Listens on a UDP port for SNMP traps and turns each variable binding of an accepted trap into an
 * SNMPAlarm added to the shared static SNMPAlarms list. ReceiveTrapAlarms loops, reads one
 * datagram at a time, checks its protocol version and decodes it as v1, v2c or v3. For v3 it first
 * reads the security header, matches it against the supplied USMPeer list and loads that peer's
 * secrets before decoding. The list is written under a lock on itself, so readers on other threads
 * should take the same lock. Receive and decode errors are logged and the loop keeps running until
 * the cancel flag is seen.
 */
using Ews.Server.Contract;
using BRARETIA.SnmpToEws;
using BRARETIA.SnmpToEws.Objects;
using Newtonsoft.Json;
using SnmpSharpNet;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace BRARETIA.SNMPToEWS
{
    public class ReceiveTrap
    {
        /// <summary>
        /// Shared by every instance and filled by ReceiveTrapAlarms. Each entry added here has
        /// State "1" and leaves Priority and Type null. Access it under lock (SNMPAlarms), as the
        /// adds here do.
        /// </summary>
        public static List<SNMPAlarm> SNMPAlarms = new List<SNMPAlarm>();

        /// <summary>
        /// Thin wrapper over Json.NET deserialization with default settings; malformed text makes
        /// the library throw rather than return null.
        /// </summary>
        public T JsonToObject<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        /// <summary>
        /// Runs until SnmpManagementProcessor.CheckCancelRequest is true. The flag is read only
        /// between datagrams, so a blocked receive keeps the method here until the next packet
        /// arrives or the receive throws. peers supplies the v3 users and secrets; v1 and v2c
        /// packets are accepted without it.
        /// </summary>
        public void ReceiveTrapAlarms(List<USMPeer> peers)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            EndPoint ep = new IPEndPoint(IPAddress.Any, SnmpManagementProcessor.trapPort);
            // Binds to every local IPv4 address on the configured trap port. This happens before
            // the try, so an exception from Bind leaves the method without entering the loop.
            socket.Bind(ep);

            // Disable timeout processing. Just block until packet is received
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 0);
            // -1 means nothing usable was received; it skips both the decode branch and the
            // zero-length message.
            int inlen = -1;
            // The socket is closed however the loop ends, an abort of the thread included.
            try
            {
                while (!SnmpManagementProcessor.CheckCancelRequest)
                {
                    byte[] indata = new byte[16 * 1024];
                    // 16KB receive buffer
                    EndPoint peer = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        // peer is filled with the sender's endpoint. v2c and v3 use it as the
                        // alarm source, while v1 ignores it.
                        inlen = socket.ReceiveFrom(indata, ref peer);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Exception {0}", ex.Message);
                        inlen = -1;
                    }

                    // A packet that cannot be decoded (malformed, or keyed with another secret) is
                    // logged and dropped, and the loop goes on with the next one.
                    try
                    {
                        if (inlen > 0)
                        {
                            // Check protocol version
                            int ver = SnmpPacket.GetProtocolVersion(indata, inlen);
                            if (ver == (int)SnmpVersion.Ver1)
                            {
                                SnmpV1TrapPacket pkt = new SnmpV1TrapPacket();
                                pkt.decode(indata, inlen);
                                // v1 traps carry the agent address inside the PDU, so Source comes
                                // from there rather than from the UDP sender.
                                string ipAddress = pkt.Pdu.AgentAddress.ToString();
                                foreach (Vb vb in pkt.Pdu.VbList)
                                {
                                    // One alarm per variable binding, each stamped with its own
                                    // DateTime.Now, so the bindings of one v1 trap can differ
                                    // slightly in time.
                                    lock (SNMPAlarms) SNMPAlarms.Add(new SNMPAlarm
                                    {
                                        Source = ipAddress,
                                        OID = vb.Oid.ToString(),
                                        AlarmText = vb.Value.ToString(),
                                        State = "1",
                                        TimeOccurence = DateTime.Now
                                    });
                                }
                            }
                            else if (ver == (int)SnmpVersion.Ver2)
                            {
                                SnmpV2Packet pkt = new SnmpV2Packet();
                                pkt.decode(indata, inlen);
                                // v2c packets that decode to any other PDU type, such as a get or
                                // an inform, are logged and produce no alarm.
                                if (pkt.Pdu.Type != PduType.V2Trap)
                                {
                                    Logger.LogInfo("*** NOT an SNMPv2 trap ****");
                                }
                                else
                                {
                                    // One timestamp is shared by all bindings of the packet,
                                    // unlike the v1 branch.
                                    DateTime timeOccurence = DateTime.Now;
                                    foreach (Vb vb in pkt.Pdu.VbList)
                                    {
                                        string ipAddress = peer.ToString();

                                        // The endpoint text has the form address:port. Keeping the
                                        // part before the first colon drops the port, so a sender
                                        // shown as host:162 gives Source host.
                                        if (ipAddress.Contains(":"))
                                        {
                                            ipAddress = ipAddress.Split(':').First();
                                        }

                                        lock (SNMPAlarms) SNMPAlarms.Add(new SNMPAlarm
                                        {
                                            Source = ipAddress,
                                            OID = vb.Oid.ToString(),
                                            AlarmText = vb.Value.ToString(),
                                            State = "1",
                                            TimeOccurence = timeOccurence
                                        });
                                    }
                                }
                            }
                            else if (ver == (int)SnmpVersion.Ver3)
                            {
                                // Create packet instance indicating that it's a Trap message
                                SnmpV3Packet pkt = new SnmpV3Packet();
                                // Get User Security Model
                                UserSecurityModel usm = pkt.GetUSM(indata, inlen);
                                // GetUSM reads only the unencrypted security header. Without an
                                // engine id and a user name no peer can be matched, so the packet
                                // is dropped.
                                if (usm.EngineId.Length == 0 || usm.SecurityName.Length == 0)
                                {
                                    Logger.LogError("Invalid packet. Authoritative engine id or secure name not set.");
                                }
                                else
                                {
                                    // The peer is looked up by engine id and security name
                                    // together; an unknown combination is logged and dropped.
                                    USMPeer usmPeer = DataStore.FindPeer(usm.EngineId, usm.SecurityName, peers);
                                    if (usmPeer == null)
                                    {
                                        Logger.LogError("SNMP packet from unknown peer.");
                                    }
                                    else
                                    {
                                        // The protocols and secrets must be on pkt.USM before
                                        // decode, which needs them to check the digest and decrypt
                                        // the scoped PDU.
                                        pkt.USM.Authentication = usmPeer.AuthenticationType;
                                        pkt.USM.Privacy = usmPeer.PrivacyType;
                                        // Secrets are set only for protocols other than None, so a
                                        // peer without privacy leaves the privacy secret
                                        // untouched.
                                        if (usmPeer.PrivacyType != PrivacyProtocols.None)
                                        {
                                            pkt.USM.PrivacySecret.Set(usmPeer.PrivacySecret);
                                        }
                                        if (usmPeer.AuthenticationType != AuthenticationDigests.None)
                                        {
                                            pkt.USM.AuthenticationSecret.Set(usmPeer.AuthenticationSecret);
                                        }
                                        pkt.decode(indata, inlen);
                                        // Inside v3, only v2-style trap PDUs are accepted; reports
                                        // and other PDU types are logged as errors.
                                        if (pkt.Pdu.Type != PduType.V2Trap)
                                        {
                                            Logger.LogError("V3 decoded packet does not contain a valid V2 Trap");
                                        }
                                        else
                                        {
                                            DateTime timeOccurence = DateTime.Now;
                                            string ipAddress = peer.ToString();

                                            if (ipAddress.Contains(":"))
                                            {
                                                ipAddress = ipAddress.Split(':').First();
                                            }

                                            foreach (Vb vb in pkt.Pdu.VbList)
                                            {
                                                lock (SNMPAlarms) SNMPAlarms.Add(new SNMPAlarm
                                                {
                                                    Source = ipAddress,
                                                    OID = vb.Oid.ToString(),
                                                    AlarmText = vb.Value.ToString(),
                                                    State = "1",
                                                    TimeOccurence = timeOccurence
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (inlen == 0)
                        {
                            // Only a length of exactly 0 is reported here. Negative lengths come
                            // from a failed receive that was already logged above.
                            Logger.LogError("Zero length packet received.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Trap packet dropped: {0}", ex.Message);
                    }
                }
            }
            finally
            {
                socket.Close();
            }
        }
    }
}
