// Stand-in for the SnmpSharpNet library, written from this project's callers (src/) and the
// SNMP RFCs (RFC 3416 request/response over UDP, RFC 3414 USM discovery and timeliness).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SnmpSharpNet
{
    // Community (v1/v2c) parameters; the version defaults to v2c.
    public class AgentParameters
    {
        public AgentParameters(OctetString community) { Community.Set(community); }
        internal OctetString Community = new OctetString();
        public SnmpVersion Version { get; set; } = SnmpVersion.Ver1;
    }

    // SNMPv3 user and the agent's engine state learnt by Discovery and from responses.
    public class SecureAgentParameters
    {
        internal byte[] EngineId = new byte[0], User = new byte[0], AuthPass, PrivPass;
        internal int Boots, Time;
        internal DateTime TimeStamp = DateTime.UtcNow;
        internal AuthenticationDigests Auth;
        internal PrivacyProtocols Priv;

        // None turns that level off: (None, *) is noAuthNoPriv, (digest, None) is authNoPriv.
        public void authPriv(string user, AuthenticationDigests auth, string authPass, PrivacyProtocols priv, string privPass)
        {
            User = Encoding.UTF8.GetBytes(user ?? "");
            Auth = auth;
            Priv = auth == AuthenticationDigests.None ? PrivacyProtocols.None : priv;
            AuthPass = Encoding.UTF8.GetBytes(authPass ?? "");
            PrivPass = Encoding.UTF8.GetBytes(privPass ?? "");
        }
        internal int EngineTimeNow => Time + (int)(DateTime.UtcNow - TimeStamp).TotalSeconds;
        internal void Learn(UserSecurityModel u)
        {
            if (u.EngineId.Length == 0) return;
            EngineId = u.EngineId.Bytes; Boots = u.EngineBoots; Time = u.EngineTime; TimeStamp = DateTime.UtcNow;
        }
    }

    public class UdpTarget : IDisposable
    {
        static int nextId = new Random().Next(1, 1 << 30);
        readonly IPEndPoint peer;
        readonly int timeout, retry;
        Socket socket;

        public UdpTarget(IPAddress peer, int port, int timeout, int retry)
        {
            this.peer = new IPEndPoint(peer, port);
            this.timeout = timeout;
            this.retry = Math.Max(0, retry);
            socket = new Socket(peer.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(peer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
        }

        static int NextId() => Interlocked.Increment(ref nextId) & 0x7FFFFFFF;

        // v1/v2c request (v1 unless param.Version says otherwise), answered with a packet of that
        // version. Throws TimeoutException after the retries, and InvalidOperationException
        // when the agent answers with a non-zero error-status (e.g. a refused set).
        public SnmpPacket Request(Pdu pdu, AgentParameters param)
        {
            int id = NextId();
            var resp = new SnmpV2Packet();
            Exchange(SnmpV2Packet.Encode((int)param.Version, param.Community, pdu, id), (b, n) =>
            {
                var p = new SnmpV2Packet();
                try { p.decode(b, n); } catch (Exception) { return false; }
                if (p.Pdu.RequestId != id) return false;
                resp = p; return true;
            });
            Check(resp.Pdu);
            return param.Version == SnmpVersion.Ver1 ? new SnmpV1Packet { Pdu = resp.Pdu } : (SnmpPacket)resp;
        }

        // SNMPv3 request with the user set by authPriv. Engine boots/time are taken from every
        // answer, Reports included, so repeating a request after usmStatsNotInTimeWindows succeeds.
        public SnmpPacket Request(Pdu pdu, SecureAgentParameters param)
        {
            if (param.EngineId.Length == 0 && !Discovery(param)) throw new TimeoutException("SNMPv3 discovery of " + peer + " failed");
            int msgId = NextId();
            byte[] msg = SnmpV3Packet.Encode(msgId, param.EngineId, param.Boots, param.EngineTimeNow, param.User,
                param.Auth, param.AuthPass, param.Priv, param.PrivPass, pdu, NextId());
            var resp = new SnmpV3Packet();
            resp.USM.Authentication = param.Auth;
            resp.USM.Privacy = param.Priv;
            if (param.Auth != AuthenticationDigests.None) resp.USM.AuthenticationSecret.Set(new OctetString(param.AuthPass));
            if (param.Priv != PrivacyProtocols.None) resp.USM.PrivacySecret.Set(new OctetString(param.PrivPass));
            Exchange(msg, (b, n) =>
            {
                try { resp.GetUSM(b, n); } catch (Exception) { return false; }
                if (resp.MsgId != msgId) return false;
                resp.decode(b, n);
                return true;
            });
            param.Learn(resp.USM);
            Check(resp.Pdu);
            return resp;
        }

        // RFC 3414 4: an unauthenticated, empty request whose Report carries the agent's engine
        // id, boots and time. Returns false when the agent does not answer.
        public bool Discovery(SecureAgentParameters param)
        {
            try
            {
                int msgId = NextId();
                byte[] msg = SnmpV3Packet.Encode(msgId, new byte[0], 0, 0, new byte[0], AuthenticationDigests.None, null,
                    PrivacyProtocols.None, null, new Pdu(PduType.Get), NextId());
                var resp = new SnmpV3Packet();
                Exchange(msg, (b, n) =>
                {
                    try { resp.decode(b, n); } catch (Exception) { return false; }
                    return resp.MsgId == msgId;
                });
                param.Learn(resp.USM);
                return resp.USM.EngineId.Length > 0;
            }
            catch (Exception) { return false; }
        }

        static void Check(Pdu pdu)
        {
            if (pdu.Type == PduType.Response && pdu.ErrorStatus != 0)
                throw new InvalidOperationException("SNMP agent returned error " + pdu.ErrorText);
        }

        // Sends the request (1 + retry times) and waits up to timeout ms each time for an answer
        // the accept function takes.
        void Exchange(byte[] request, Func<byte[], int, bool> accept)
        {
            if (socket == null) throw new ObjectDisposedException(nameof(UdpTarget));
            var buf = new byte[65536];
            for (int attempt = 0; attempt <= retry; attempt++)
            {
                socket.SendTo(request, peer);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                for (int left; (left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0;)
                {
                    if (!socket.Poll(left * 1000, SelectMode.SelectRead)) break;
                    EndPoint from = new IPEndPoint(peer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int n;
                    try { n = socket.ReceiveFrom(buf, ref from); }
                    catch (SocketException) { Thread.Sleep(Math.Min(left, 20)); continue; } // e.g. ICMP port unreachable
                    if (n > 0 && accept(buf, n)) return;
                }
            }
            throw new TimeoutException("SNMP request to " + peer + " timed out");
        }

        public void Close() { socket?.Close(); socket = null; }
        public void Dispose() => Close();
    }
}
