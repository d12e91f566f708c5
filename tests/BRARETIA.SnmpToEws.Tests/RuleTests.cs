using System;
using System.Collections.Generic;
using System.Linq;
using BRARETIA.SNMPToEWS;
using BRARETIA.SnmpToEws.Objects;
using SnmpSharpNet;
using Xunit;

namespace BRARETIA.SnmpToEws.Tests
{
    /// <summary>The public helpers (job 13) and the rules the jobs rest on.</summary>
    [Collection("program")]
    public class RuleTests
    {
        /// <summary>
        /// MIB-II sysName.0, which the agents answer with the host's name.
        /// </summary>
        const string SysName = "1.3.6.1.2.1.1.5.0";

        [Fact]
        public void SingleOidGets_V2cAndV3()
        {
            Assert.Equal(Environment.MachineName, SNMPPolling.SNMP_ServerParaSingle("127.0.0.1", SysName, "public").Pdu.VbList[0].Value.ToString());
            var v3 = SNMPPolling.SNMP_ServerParaSingleV3("127.0.0.3", SysName, "md5privpass", "md5authpass", null, AuthenticationDigests.MD5, PrivacyProtocols.DES, "md5user");
            Assert.Equal(Environment.MachineName, v3.Pdu.VbList[0].Value.ToString());
            // An unknown user keeps getting a usmStats report: the get gives up and returns it.
            var unknown = System.Threading.Tasks.Task.Run(() => SNMPPolling.SNMP_ServerParaSingleV3("127.0.0.3", SysName, "md5privpass", "md5authpass", null, AuthenticationDigests.MD5, PrivacyProtocols.DES, "nosuchuser"));
            Assert.True(unknown.Wait(20000));
            Assert.Equal(PduType.Report, unknown.Result.Pdu.Type);
        }

        [Fact]
        public void Polling_SplitsOidsIntoBatchesOfNumberOfOidsPerRequest()
        {
            // The batch size is static and stays set for later tests; with 2, five OIDs split into
            // requests of 2, 2 and 1.
            SnmpManagementProcessor.GetNumberofOids = 2;
            var oids = Enumerable.Range(1, 5).Select(i => new DeviceOidsJson { OID = "1.3.6.1.2.1.1." + i + ".0", Community = "public" }).ToList();
            var packets = SNMPPolling.SNMP_ServerParaSingle("127.0.0.1", oids);
            Assert.Equal(new[] { 2, 2, 1 }, packets.Select(p => p.Pdu.VbList.Count()));
            // For an address where no reply is expected, the call returns null rather than an
            // empty list.
            Assert.Null(SNMPPolling.SNMP_ServerParaSingle("127.0.0.9", oids));
        }

        [Fact]
        public void SnmpMapping_FindsDescriptionById_ThrowsForUnknownId()
        {
            // ValueList is shared static state, so this entry remains for every later test.
            SnmpManagementProcessor.ValueList.Add(new SNMPData { ID = "mapped", Description = "Mapped point" });
            Assert.Equal("Mapped point", SNMPPolling.SNMPMapping("mapped"));
            // An unknown ID throws NullReferenceException instead of returning null.
            Assert.Throws<NullReferenceException>(() => SNMPPolling.SNMPMapping("unmapped"));
        }

        [Fact]
        public void CacheDatabase_NotifiesModelChangeOnceAfterInit()
        {
            var cache = CacheDatabase.getInstance();
            cache.Init();
            var seen = new List<MyDataModel>();
            // Only the first Update after Init raises the event; the second, with a different
            // model, raises nothing.
            cache._OnModelChanged += seen.Add;
            var first = new MyDataModel();
            cache.Update(first);
            cache.Update(new MyDataModel());
            Assert.Equal(new[] { first }, seen);
        }

        [Fact]
        public void JsonToObject_ReadsAlarm()
        {
            var alarm = new ReceiveTrap().JsonToObject<SNMPAlarm>("{\"Source\":\"127.0.0.1\",\"OID\":\"1.3.6\",\"State\":\"1\"}");
            Assert.Equal(("127.0.0.1", "1.3.6", "1"), (alarm.Source, alarm.OID, alarm.State));
        }

        [Fact]
        public void AuthAndPrivModeNames_MapCaseInsensitively_UnknownIsNone()
        {
            // Names match case-insensitively but only in full: "SHA" is not "SHA1", so it becomes
            // None.
            Assert.Equal("MD5,SHA1,None", string.Join(",", new[] { "md5", "SHA1", "SHA" }.Select(SNMPPolling.authMode)));
            // A bare "AES" names no key size and falls to None.
            Assert.Equal("DES,AES128,AES192,AES256,TripleDES,None", string.Join(",", new[] { "DES", "aes128", "AES192", "Aes256", "TripleDES", "AES" }.Select(SNMPPolling.PrivMode)));
        }

        static SourceDevice Device(string user, string level, string auth = "", string priv = "") =>
            new SourceDevice { User = user, EngineID = "80001f88", SecurityLevel = level, AuthMode = auth, PrivMode = priv, AuthPass = "authpass1", PrivPass = "privpass1" };

        [Fact]
        public void ConvertToPeers_FollowsSecurityLevelAndModes()
        {
            var peers = DataStore.ConvertToPeers(new List<SourceDevice>
            {
                Device("a", "Auth Priv", "MD5", "DES"), Device("b", "auth priv", "sha1", "AES256-CFB"), Device("c", "auth priv", "sha1", "blowfish"),
                Device("d", "auth nopriv", "sha"), Device("e", "noauth nopriv"), Device("f", "other")
            });
            // Device "c" is dropped because "blowfish" is no known privacy mode, while "f" with an
            // unknown level is still kept.
            Assert.Equal(new[] { "a", "b", "d", "e", "f" }, peers.Select(p => p.SecurityName.ToString()));
            Assert.Equal((AuthenticationDigests.MD5, PrivacyProtocols.DES), (peers[0].AuthenticationType, peers[0].PrivacyType));
            Assert.Equal((AuthenticationDigests.SHA1, PrivacyProtocols.AES256), (peers[1].AuthenticationType, peers[1].PrivacyType));
            Assert.Equal((AuthenticationDigests.SHA1, PrivacyProtocols.None), (peers[2].AuthenticationType, peers[2].PrivacyType));
            // The noauth peer gets no authentication and an empty engine ID, even though its
            // device lists one.
            Assert.Equal((AuthenticationDigests.None, 0), (peers[3].AuthenticationType, peers[3].EngineId.Length));
            // A device whose fields are all null throws instead of being skipped.
            Assert.Throws<NullReferenceException>(() => DataStore.ConvertToPeers(new List<SourceDevice> { new SourceDevice() }));
        }

        [Fact]
        public void FindPeer_PrefersEngineAndUser_FallsBackToUser()
        {
            var peers = new List<USMPeer> { new USMPeer(new OctetString("e1"), new OctetString("u1")), new USMPeer(new OctetString("e2"), new OctetString("u1")) };
            // An exact engine-and-user match wins over the earlier peer with the same user.
            Assert.Same(peers[1], DataStore.FindPeer(new OctetString("e2"), new OctetString("u1"), peers));
            // With no engine match, the first peer with the same user is returned.
            Assert.Same(peers[0], DataStore.FindPeer(new OctetString("e9"), new OctetString("u1"), peers));
            // A matching engine alone is not enough; an unknown user gives null.
            Assert.Null(DataStore.FindPeer(new OctetString("e1"), new OctetString("u2"), peers));
        }
    }
}
