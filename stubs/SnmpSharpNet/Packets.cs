// Stand-in for the SnmpSharpNet library, written from this project's callers (src/) and the
// SNMP RFCs (RFC 1157 v1 messages, RFC 3416 v2c, RFC 3412 v3 message format, RFC 3414 USM).
using System;
using System.IO;

namespace SnmpSharpNet
{
    public abstract class SnmpPacket
    {
        // The version field of an SNMP message (0 = v1, 1 = v2c, 3 = v3), or -1 when it is not one.
        public static int GetProtocolVersion(byte[] buffer, int length)
        {
            try { return (int)new BerReader(buffer, 0, length).Enter(0x30).ReadInt(); }
            catch (Exception) { return -1; }
        }
        public Pdu Pdu { get; internal set; } = new Pdu(PduType.Get);
    }

    // Community-based message: SEQUENCE { version, community, PDU }.
    public class SnmpV2Packet : SnmpPacket
    {
        internal OctetString Community = new OctetString();
        public void decode(byte[] buffer, int length)
        {
            var r = new BerReader(buffer, 0, length).Enter(0x30);
            r.ReadInt();
            Community = new OctetString(r.ReadOctets());
            Pdu = Pdu.Decode(r);
        }
        internal static byte[] Encode(int version, OctetString community, Pdu pdu, int requestId) =>
            Ber.Seq(0x30, Ber.I(version), Ber.S(community.Bytes), pdu.Encode(requestId));
    }

    // An SNMPv1 message: the same layout, but not a v2c packet.
    public class SnmpV1Packet : SnmpPacket { }

    public class SnmpV1TrapPacket : SnmpV2Packet
    {
        public new TrapPdu Pdu => base.Pdu as TrapPdu;
        public new void decode(byte[] buffer, int length)
        {
            base.decode(buffer, length);
            if (!(base.Pdu is TrapPdu)) throw new InvalidDataException("Not an SNMPv1 Trap-PDU");
        }
    }

    // USM security parameters of a v3 message, and the user's settings used to check and decrypt it.
    public class UserSecurityModel
    {
        public OctetString EngineId { get; internal set; } = new OctetString();
        public OctetString SecurityName { get; internal set; } = new OctetString();
        public AuthenticationDigests Authentication { get; set; }
        public PrivacyProtocols Privacy { get; set; }
        public OctetString AuthenticationSecret { get; } = new OctetString();
        public OctetString PrivacySecret { get; } = new OctetString();
        internal int EngineBoots, EngineTime;
        internal byte[] AuthParams = new byte[0], PrivParams = new byte[0];
    }

    public class SnmpV3Packet : SnmpPacket
    {
        public UserSecurityModel USM { get; } = new UserSecurityModel();
        internal int MsgId;
        internal byte Flags;

        // Reads the header and security parameters into USM (keeping its settings) and returns it.
        public UserSecurityModel GetUSM(byte[] buffer, int length) { Header(buffer, length, out _); return USM; }

        // Reads the message: checks the HMAC and decrypts with the USM's settings, keys localized
        // with the packet's authoritative engine id. A packet below the user's security level is
        // accepted only when it is a Report.
        public void decode(byte[] buffer, int length)
        {
            var msg = Header(buffer, length, out int authPos);
            bool auth = (Flags & 1) != 0, priv = (Flags & 2) != 0;
            if (auth)
            {
                if (USM.Authentication == AuthenticationDigests.None) throw new InvalidDataException("Authenticated message, but the user has no authentication");
                byte[] key = Usm.LocalKey(USM.Authentication, USM.AuthenticationSecret.Bytes, USM.EngineId.Bytes);
                var copy = AsnType.Sub(buffer, 0, length);
                Array.Clear(copy, authPos, 12);
                byte[] mac = Usm.Mac(USM.Authentication, key, copy);
                if (USM.AuthParams.Length != 12 || !Usm.Same(mac, USM.AuthParams)) throw new InvalidDataException("SNMPv3 authentication failed (wrong digest)");
            }
            BerReader scoped = msg;
            if (priv)
            {
                if (!auth || USM.Privacy == PrivacyProtocols.None) throw new InvalidDataException("Encrypted message, but the user has no privacy");
                byte[] key = Usm.PrivKey(USM.Authentication, USM.Privacy, USM.PrivacySecret.Bytes, USM.EngineId.Bytes);
                byte[] plain = Usm.Decrypt(USM.Privacy, key, USM.EngineBoots, USM.EngineTime, USM.PrivParams, msg.ReadOctets());
                scoped = new BerReader(plain, 0, plain.Length);
            }
            try
            {
                var s = scoped.Enter(0x30);
                s.ReadOctets(); s.ReadOctets(); // contextEngineID, contextName
                Pdu = Pdu.Decode(s);
            }
            catch (InvalidDataException e) when (priv) { throw new InvalidDataException("SNMPv3 decryption failed (wrong privacy secret?)", e); }
            bool lower = (!auth && USM.Authentication != AuthenticationDigests.None) || (!priv && USM.Privacy != PrivacyProtocols.None);
            if (lower && Pdu.Type != PduType.Report) throw new InvalidDataException("SNMPv3 message below the user's security level");
        }

        BerReader Header(byte[] buffer, int length, out int authPos)
        {
            var msg = new BerReader(buffer, 0, length).Enter(0x30);
            if (msg.ReadInt() != 3) throw new InvalidDataException("Not an SNMPv3 message");
            var h = msg.Enter(0x30);
            MsgId = (int)h.ReadInt();
            h.ReadInt(); // msgMaxSize
            var f = h.ReadOctets();
            Flags = f.Length > 0 ? f[0] : (byte)0;
            if (h.ReadInt() != 3) throw new InvalidDataException("Not a USM message");
            int s = msg.Expect(4, out int l);
            var sp = new BerReader(buffer, s, s + l).Enter(0x30);
            USM.EngineId = new OctetString(sp.ReadOctets());
            USM.EngineBoots = (int)sp.ReadInt();
            USM.EngineTime = (int)sp.ReadInt();
            USM.SecurityName = new OctetString(sp.ReadOctets());
            authPos = sp.Expect(4, out int al);
            USM.AuthParams = AsnType.Sub(buffer, authPos, al);
            USM.PrivParams = sp.ReadOctets();
            return msg;
        }

        // Builds a v3 message for the given user (auth/priv None = that level off); reportable flag set.
        internal static byte[] Encode(int msgId, byte[] engineId, int boots, int time, byte[] user,
            AuthenticationDigests auth, byte[] authPass, PrivacyProtocols priv, byte[] privPass, Pdu pdu, int requestId)
        {
            byte flags = (byte)(4 | (auth != AuthenticationDigests.None ? 1 : 0) | (priv != PrivacyProtocols.None ? 2 : 0));
            byte[] scoped = Ber.Seq(0x30, Ber.S(engineId), Ber.S(new byte[0]), pdu.Encode(requestId)), privParams = new byte[0];
            if (priv != PrivacyProtocols.None)
                scoped = Ber.S(Usm.Encrypt(priv, Usm.PrivKey(auth, priv, privPass, engineId), boots, time, scoped, out privParams));
            byte[] sec = Ber.Seq(0x30, Ber.S(engineId), Ber.I(boots), Ber.I(time), Ber.S(user),
                Ber.S(new byte[auth != AuthenticationDigests.None ? 12 : 0]), Ber.S(privParams));
            byte[] msg = Ber.Seq(0x30, Ber.I(3), Ber.Seq(0x30, Ber.I(msgId), Ber.I(65507), Ber.S(new[] { flags }), Ber.I(3)), Ber.S(sec), scoped);
            if (auth != AuthenticationDigests.None)
            {
                new SnmpV3Packet().Header(msg, msg.Length, out int authPos);
                Buffer.BlockCopy(Usm.Mac(auth, Usm.LocalKey(auth, authPass, engineId), msg), 0, msg, authPos, 12);
            }
            return msg;
        }
    }
}
