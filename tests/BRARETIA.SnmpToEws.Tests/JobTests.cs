using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BRARETIA.SNMPToEWS;
using Ews.Common;
using Ews.Server.Contract;
using SnmpSharpNet;
using Xunit;

namespace BRARETIA.SnmpToEws.Tests
{
    /// <summary>One test a job, through the running program: EWS calls over HTTP, snmpd, snmptrap, the SQL stand-in.</summary>
    [Collection("program")]
    public class JobTests
    {
        /// <summary>
        /// The single varbind in every trap sent here; alarm events for it get the SourceID "Local
        /// agent/" followed by this OID.
        /// </summary>
        const string Heartbeat = "1.3.6.1.4.1.8072.2.3.2.1";
        readonly Fixture f;
        public JobTests(Fixture fixture) { f = fixture; }

        /// <summary>
        /// Several ids go in one request, and the tests index the answer records in request order.
        /// </summary>
        static List<Dictionary<string, string>> Values(params string[] ids) => Fixture.Records(Fixture.Soap("GetValues",
            "<request><GetValuesItemIds>" + string.Concat(ids.Select(id => $"<string>{id}</string>")) + "</GetValuesItemIds></request>"), "ValueTypeStateful");

        static List<Dictionary<string, string>> SetValue(string id, string value) => Fixture.Records(Fixture.Soap("SetValues",
            $"<request><SetValuesItems><ValueTypeStateless><Id>{id}</Id><Value>{value}</Value></ValueTypeStateless></SetValuesItems></request>"), "ResultType");

        static List<Dictionary<string, string>> AlarmEvents(string operation) => Fixture.Records(Fixture.Soap(operation, ""), "AlarmEventsType");

        /// <summary>
        /// If copying the queue throws ArgumentException, the queue counts as empty, so a Wait poll
        /// retries instead of failing.
        /// </summary>
        static SNMPAlarm[] Queued()
        {
            try { return ReceiveTrap.SNMPAlarms.ToArray(); } catch (ArgumentException) { return new SNMPAlarm[0]; }
        }

        /// <summary>
        /// Arguments go in snmptrap order: destination, an empty uptime, the trap OID, then one
        /// string varbind that carries the text.
        /// </summary>
        static void Trap(string options, string text) => Fixture.Run("snmptrap", $"{options} 127.0.0.1:{Fixture.TrapPort} \"\" 1.3.6.1.4.1.8072.2.3.0.1 {Heartbeat} s {text}");

        /// <summary>
        /// Values are int, string, DateTime or null, so the tests cast them directly.
        /// </summary>
        List<Dictionary<string, object>> Rows(string table) => f.Sql.Rows("SNMPAlarmDB", table).Select(r => r.ToDictionary(c => c.Key, c => c.Value)).ToList();

        [Fact]
        public void Start_BuildsFoldersAndItems_StoresSettingsEncrypted_DeletesCsv_AndStopsWithPrompt()
        {
            Assert.Contains("RootContainer/127.0.0.1=Local agent [127.0.0.1]", f.FirstFolders);
            Assert.Contains("RootContainer/127.0.0.3=Secure agent, MD5 [127.0.0.3]", f.FirstFolders);
            Assert.Contains("127.0.0.1/1.3.6.1.2.1.1.3.0=Uptime:Integer@RootContainer/127.0.0.1", f.FirstItems);
            Assert.Contains("127.0.0.2/1.3.6.1.2.1.1.5.0=System name:String@RootContainer/127.0.0.2", f.FirstItems);
            // The fixture's CSV files define exactly 9 value items across the devices.
            Assert.Equal(9, f.FirstItems.Length);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.9", "127.0.0.5" }, f.FirstDevices.DevicesJson.Select(d => d.IP));
            Assert.True(f.FirstDevices.DevicesJson[0].TrapSource);
            Assert.Equal("Heartbeat from the agent", f.FirstNames.Names[0].Text);
            // No stored value contains a device address in plain text, so the stored settings are
            // encrypted.
            Assert.DoesNotContain(f.Processor.ProcessorValueSource.Items, v => v.Value != null && v.Value.Contains("127.0.0.1"));
            Assert.Empty(Directory.GetFiles(f.Folder, "*.csv"));
            Assert.Equal("EWS interface stoped successfully", f.FirstPrompts.Single().Message);
            // An id that the processor does not know comes back as Bad with value 0.
            var answer = Values("NotInDatabase").Single();
            Assert.Equal(("Bad", "0"), (answer["State"], answer["Value"]));
        }

        [Fact]
        public void Restart_FromStoredSettings_RebuildsSameFoldersItemsAndTrapPeers()
        {
            Assert.Equal(f.FirstFolders, Fixture.Folders(f.Processor));
            Assert.Equal(f.FirstItems, Fixture.Items(f.Processor));
            var peer = SnmpManagementProcessor.PeerList.Single(p => p.SecurityName.ToString() == "trapuser");
            // The v3 trap user's settings survive the restart.
            Assert.Equal((AuthenticationDigests.SHA1, PrivacyProtocols.AES128, "8000000001020304", "trapauthpass"),
                (peer.AuthenticationType, peer.PrivacyType, peer.EngineId.ToString(), peer.AuthenticationSecret.ToString()));
        }

        [Fact]
        public void GetValues_V2c_InBatches_OfflineDeviceIsBad()
        {
            var values = Values("127.0.0.1/1.3.6.1.2.1.1.1.0", "127.0.0.1/1.3.6.1.2.1.1.3.0", "127.0.0.1/1.3.6.1.2.1.1.5.0", "127.0.0.1/1.3.6.1.2.1.1.6.0", "127.0.0.9/1.3.6.1.2.1.1.5.0");
            Assert.StartsWith("Linux", values[0]["Value"]);
            Assert.True(long.Parse(values[1]["Value"]) > 0);
            Assert.Equal(Environment.MachineName, values[2]["Value"]);
            Assert.All(values.Take(4), v => Assert.Equal("Good", v["State"]));
            Assert.Equal(("Bad", "0"), (values[4]["State"], values[4]["Value"]));
        }

        [Fact]
        public void GetValues_V3_ShaAes_And_Md5Des()
        {
            var values = Values("127.0.0.2/1.3.6.1.2.1.1.5.0", "127.0.0.3/1.3.6.1.2.1.1.5.0", "127.0.0.2/1.3.6.1.2.1.1.1.0");
            Assert.All(values, v => Assert.Equal("Good", v["State"]));
            Assert.Equal(Environment.MachineName, values[0]["Value"]);
            Assert.Equal(Environment.MachineName, values[1]["Value"]);
        }

        [Fact]
        public void SetValues_V2cAndV3_SetOnDevice_RefusedSetIsError()
        {
            Assert.Equal("true", SetValue("127.0.0.1/1.3.6.1.2.1.1.6.0", "Lab-v2").Single()["Success"]);
            Assert.Contains("Lab-v2", Fixture.Run("snmpget", "-v2c -c public 127.0.0.1 1.3.6.1.2.1.1.6.0"));
            Assert.Equal("true", SetValue("127.0.0.2/1.3.6.1.2.1.1.6.0", "Lab-v3").Single()["Success"]);
            Assert.Contains("Lab-v3", Fixture.Run("snmpget", "-v2c -c public 127.0.0.1 1.3.6.1.2.1.1.6.0"));
            // sysDescr cannot be written, so the device refuses the set.
            var refused = SetValue("127.0.0.1/1.3.6.1.2.1.1.1.0", "no").Single();
            Assert.Equal(("false", "Value could not be set over SNMP"), (refused["Success"], refused["Message"]));
            // A bool goes out as an INTEGER TruthValue: snmpEnableAuthenTraps takes 2 for false.
            Assert.Equal("2", SNMPPolling.SNMP_ServerParaSingleV2Set("127.0.0.1", "1.3.6.1.2.1.11.30.0", "private", "Bool", "false").Pdu.VbList[0].Value.ToString());
            Assert.Contains("INTEGER: 2", Fixture.Run("snmpget", "-v2c -c public 127.0.0.1 1.3.6.1.2.1.11.30.0"));
        }

        [Fact]
        public void Traps_V1V2cV3_Received_UnknownUserDropped()
        {
            // The unknown user and the wrong authentication key are sent first; the last check
            // shows that neither reached the queue.
            Trap("-v3 -e 0x8000000001020304 -u stranger -l authPriv -a SHA -A trapauthpass -x AES -X trapprivpass", "stranger-trap");
            Trap("-v3 -e 0x8000000001020304 -u trapuser -l authPriv -a SHA -A wrongauthpass -x AES -X trapprivpass", "wrong-key-trap");
            Fixture.Run("snmptrap", $"-v1 -c public 127.0.0.1:{Fixture.TrapPort} 1.3.6.1.4.1.8072.2.3 127.0.0.7 6 17 \"\" {Heartbeat} s v1-trap");
            Trap("-v2c -c public", "v2c-trap");
            Trap("-v3 -e 0x8000000001020304 -u trapuser -l authPriv -a SHA -A trapauthpass -x AES -X trapprivpass", "v3-trap");
            Fixture.Wait(() => Queued().Any(a => a.AlarmText == "v3-trap"));
            var texts = Queued().Select(a => a.Source + " " + a.AlarmText).ToList();
            Assert.Contains("127.0.0.7 v1-trap", texts);
            Assert.Contains("127.0.0.1 v2c-trap", texts);
            Assert.DoesNotContain(texts, t => t.Contains("stranger") || t.Contains("wrong-key"));
        }

        [Fact]
        public void GetUpdatedAlarmEvents_StoresTrapsAndUpdatesOneEvent_UnmatchedSourceGetsDefaults()
        {
            // The result of this first call is discarded; only calls made after the trap is queued
            // are checked.
            AlarmEvents("GetUpdatedAlarmEvents");
            Trap("-v2c -c public", "updated-trap");
            Fixture.Wait(() => Queued().Any(a => a.AlarmText == "updated-trap"));
            var first = AlarmEvents("GetUpdatedAlarmEvents").Single(e => e["SourceID"] == "Local agent/" + Heartbeat);
            Assert.Equal(("Local agent", "Heartbeat from the agent", "50", "LocalTrap", "1"), (first["SourceName"], first["Message"], first["Priority"], first["Type"], first["State"]));
            Assert.Contains(Rows("SNMPAlarm"), r => (string)r["AlarmText"] == "updated-trap" && (string)r["SourceIP"] == "127.0.0.1" && (string)r["DeviceName"] == "Local agent");
            // The stored Count is read before the second trap and should rise by exactly one,
            // while the event ID stays the same.
            var count = (int)Rows("EWSAlarm").Single(r => (string)r["Message"] == "Heartbeat from the agent")["Count"];

            Trap("-v2c -c public", "updated-again");
            Fixture.Wait(() => Queued().Any(a => a.AlarmText == "updated-again"));
            Assert.Equal(first["ID"], AlarmEvents("GetUpdatedAlarmEvents").Single(e => e["SourceID"] == "Local agent/" + Heartbeat)["ID"]);
            Assert.Equal(count + 1, (int)Rows("EWSAlarm").Single(r => (string)r["Message"] == "Heartbeat from the agent")["Count"]);

            ReceiveTrap.SNMPAlarms.Add(new SNMPAlarm { Source = "127.0.0.1", OID = "1.3.6.1.4.1.99.1", AlarmText = "matched", State = "1", TimeOccurence = DateTime.Now });
            ReceiveTrap.SNMPAlarms.Add(new SNMPAlarm { Source = "127.0.0.8", OID = "1.3.6.1.4.1.99.2", AlarmText = "unmatched", State = "1", TimeOccurence = DateTime.Now });
            var unmatched = AlarmEvents("GetUpdatedAlarmEvents").Single(e => e["Message"] == "unmatched");
            // The unmatched source takes its IP as its name, priority 100 and type SNMPTrapAlarm.
            Assert.Equal(("127.0.0.8", "100", "SNMPTrapAlarm"), (unmatched["SourceName"], unmatched["Priority"], unmatched["Type"]));

            // A trap whose history cannot be written stays queued and is stored on the next call.
            ReceiveTrap.SNMPAlarms.Add(new SNMPAlarm { Source = "127.0.0.1", OID = "1.3.6.1.4.1.99.4", AlarmText = "while the database is away", State = "1", TimeOccurence = DateTime.Now });
            // Pointing at a database that does not exist makes the history write fail; finally
            // restores the name for the other tests.
            SnmpManagementProcessor.GetDatabaseName = "NoSuchDB";
            try { Assert.DoesNotContain(AlarmEvents("GetUpdatedAlarmEvents"), e => e["Message"] == "while the database is away"); }
            finally { SnmpManagementProcessor.GetDatabaseName = "SNMPAlarmDB"; }
            Assert.Contains(AlarmEvents("GetUpdatedAlarmEvents"), e => e["Message"] == "while the database is away");
        }

        [Fact]
        public void GetAlarmEvents_ReturnsAlarmList_AndAcknowledgeSetsStateZero()
        {
            ReceiveTrap.SNMPAlarms.Add(new SNMPAlarm { Source = "127.0.0.1", OID = "1.3.6.1.4.1.99.3", AlarmText = "to acknowledge", State = "1", TimeOccurence = DateTime.Now });
            AlarmEvents("GetUpdatedAlarmEvents");
            var alarm = AlarmEvents("GetAlarmEvents").Single(e => e["Message"] == "to acknowledge");
            Assert.Equal("1", alarm["State"]);

            // Acknowledging by ID should set State to 0 in the event list, in the EWSAlarm row and
            // in the next updated list.
            Fixture.Soap("AcknowledgeAlarmEvents", $"<request><AcknowledgeAlarmEventsRequest><AcknowledgeAlarmEventsIds><string>{alarm["ID"]}</string></AcknowledgeAlarmEventsIds></AcknowledgeAlarmEventsRequest></request>");
            Assert.Equal("0", AlarmEvents("GetAlarmEvents").Single(e => e["ID"] == alarm["ID"])["State"]);
            Assert.Equal(0, (int)Rows("EWSAlarm").Single(r => (string)r["Message"] == "to acknowledge")["State"]);
            var updated = AlarmEvents("GetUpdatedAlarmEvents").Single(e => e["Message"] == "to acknowledge");
            Assert.Equal((alarm["ID"], "0"), (updated["ID"], updated["State"]));
        }

        [Fact]
        public void OfflineAlarm_ActivatedForSilentDevice_ResetWhenItAnswers()
        {
            // Alarm items for a device that does not answer use the id ServerId/IP/offline.
            var altId = f.Processor.EwsServerAdaptor.ServerId + "/127.0.0.9/offline";
            Values("127.0.0.9/1.3.6.1.2.1.1.5.0");
            Fixture.Wait(() => f.Processor.EwsServerAdaptor.AlarmItems.FirstOrDefault(a => a.AlternateId == altId)?.State == EwsAlarmStateEnum.Active, 10);
            var device = Fixture.StartSnmpd("127.0.0.9");
            try
            {
                Assert.Equal("Good", Values("127.0.0.9/1.3.6.1.2.1.1.5.0").Single()["State"]);
                Fixture.Wait(() => f.Processor.EwsServerAdaptor.AlarmItems.Single(a => a.AlternateId == altId).State == EwsAlarmStateEnum.Normal, 10);
            }
            finally { device.Kill(); }
            Assert.Equal(new[] { "Offline System", "Online System" }, f.Processor.EwsServerAdaptor.AlarmEventTypes.Select(t => t.Name));
            Assert.Contains(f.Processor.EwsServerAdaptor.AlarmEvents, e => e.AlarmItem.AlternateId == altId && e.EventType.Name == "Online System");
        }

        [Fact]
        public void AlarmHistory_CreatedAtStart_OldRowsDeleted()
        {
            Assert.All(new[] { "SNMPAlarm", "EWSAlarm", "SetSNMPAlarm", "SetEWSAlarm", "DeleteOldSNMPAlarms", "DeleteOldEwsAlarms" }, name => Assert.True(f.Sql.Exists("SNMPAlarmDB", name)));
            // The same connection string with its catalog changed from master to SNMPAlarmDB.
            var database = new SetDatabase { ConnectionString = f.Processor.ConnectionString.Replace("master", "SNMPAlarmDB") };
            // The fixture sets StoreAlarmHistoryTimeLimit to 360, so the row 400 days old is past
            // the limit and the row 300 days old is kept.
            database.WriteSNMPAlarm(new SNMPAlarm { OID = "old", Source = "127.0.0.1", AlarmText = "old", TimeOccurence = DateTime.Now.AddDays(-400) });
            database.WriteSNMPAlarm(new SNMPAlarm { OID = "new", Source = "127.0.0.1", AlarmText = "new", TimeOccurence = DateTime.Now.AddDays(-300) });
            database.WriteEWSAlarm(new AlarmEventsType { SourceName = "history", Message = "old", State = "1", Acknowledgeable = "1", Priority = "1", Type = "t", TimeStampOccurrence = DateTime.Now.AddDays(-400), TimeStampTransition = DateTime.Now });
            database.WriteEWSAlarm(new AlarmEventsType { SourceName = "history", Message = "new", State = "1", Acknowledgeable = "1", Priority = "1", Type = "t", TimeStampOccurrence = DateTime.Now.AddDays(-300), TimeStampTransition = DateTime.Now });

            // Running this again applies the deletion; the next lines check that only "new"
            // remains in both tables.
            f.Processor.InitialiseExternalDb();
            Assert.Equal(new[] { "new" }, Rows("SNMPAlarm").Where(r => (string)r["SourceIP"] == "127.0.0.1" && new[] { "old", "new" }.Contains((string)r["OID"])).Select(r => (string)r["AlarmText"]));
            Assert.Equal(new[] { "new" }, Rows("EWSAlarm").Where(r => (string)r["SourceName"] == "history").Select(r => (string)r["Message"]));
        }

        [Fact]
        public void DoSomething_AnsweredOverTheEndpoint()
        {
            var answer = Fixture.Soap("DoSomething", "", "http://tempuri.org/", "INewDataExchange");
            Assert.Contains("served a DoSomething call", answer.Value);
        }
    }
}
