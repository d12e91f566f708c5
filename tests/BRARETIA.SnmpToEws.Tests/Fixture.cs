/*
 * Builds one environment that every test in the "program" collection shares. It creates a
 * temporary folder, starts snmpd on three loopback addresses and copies the example CSV files into
 * the folder. It then runs the processor on a background thread until the object list CSV is gone
 * and records its folders, items, devices, names and prompts. After cancelling that run and
 * clearing the static lists, it starts a second processor from the stored settings on TrapPort,
 * and the tests use that run. Parallel test runs are turned off because the runs share static
 * lists and fixed ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using BRARETIA.SNMPToEWS;
using BRARETIA.SnmpToEws.Objects;
using Mongoose.Common;
using Mongoose.Common.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRARETIA.SnmpToEws.Tests
{
    /// <summary>
    /// The program as the host runs it: Debian's snmpd as the devices on 127.0.0.1-3, the SQL
    /// stand-in, and the processor started with the example's CSV files and
    /// DeleteConfigurationAfterInitialization, stopped, then started again from stored settings.
    /// </summary>
    public class Fixture : IDisposable
    {
        /// <summary>
        /// Soap posts here, and both runs get it as EwsServerEndPoint, so the tests reach the
        /// processor's own EWS server.
        /// </summary>
        public const string Endpoint = "http://127.0.0.1:57790/DataExchange";
        /// <summary>
        /// The second run listens for traps here, and JobTests.Trap sends to it. The first run uses
        /// 16201, so the two runs never bind the same port.
        /// </summary>
        public const int TrapPort = 16202;
        /// <summary>
        /// Five directories up from the test binary; holds the CSV files and snmpd.conf.
        /// </summary>
        public static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "snmptoews-" + Guid.NewGuid().ToString("N"));
        public readonly SqlServerStandIn.TdsServer Sql = SqlServerStandIn.TdsServer.Start(14330);
        readonly Process snmpd;
        public SnmpManagementProcessor Processor;
        public List<Prompt> FirstPrompts;
        public string[] FirstFolders, FirstItems;
        public Devices FirstDevices;
        public FriendlyNames FirstNames;
        Thread run;
        List<Prompt> prompts;

        public Fixture()
        {
            Directory.CreateDirectory(Folder);
            snmpd = StartSnmpd("127.0.0.1", "127.0.0.2", "127.0.0.3");
            foreach (var csv in Directory.GetFiles(Example, "*.csv")) File.Copy(csv, Path.Combine(Folder, Path.GetFileName(csv)));
            // Registered once, so values.json written by the first run is what the second run
            // reads its settings from.
            MongooseObjectFactory.Current.SetInstance<IProcessorValueDataSource>(new FileProcessorValueDataSource(Path.Combine(Folder, "values.json")));

            Processor = Start(16201);
            // The CSV object list disappearing (DeleteConfigurationAfterInitialization) is the
            // sign that the first run has finished starting; Wait fails after 30 seconds.
            Wait(() => !File.Exists(Path.Combine(Folder, "SNMPObjectList.csv")));
            FirstFolders = Folders(Processor);
            FirstItems = Items(Processor);
            FirstDevices = Processor.GetDevices(Processor.EwsServerAdaptor.ServerId);
            FirstNames = Processor.GetFriendlyNames(Processor.EwsServerAdaptor.ServerId);
            FirstPrompts = Stop();

            // A new process starts with empty static lists and caches.
            SnmpManagementProcessor.DeviceList.Clear();
            SnmpManagementProcessor.PeerList.Clear();
            SNMPPolling.SourceList.Clear();
            InMemoryProcessorValues.PvDictItems = null;
            // The second run starts without the CSV files, so anything it builds comes from stored
            // settings.
            Processor = Start(TrapPort);
            // Ready once it has as many value items as the first run and at least one trap peer;
            // the extra second gives it time before tests begin.
            Wait(() => Processor.EwsServerAdaptor?.ValueItems.Count == FirstItems.Length && SnmpManagementProcessor.PeerList.Count > 0);
            Thread.Sleep(1000);
        }

        SnmpManagementProcessor Start(int trapPort)
        {
            var processor = new SnmpManagementProcessor
            {
                EwsServerName = "TestServer", EwsServerEndPoint = Endpoint, EwsServerUserName = "admin", EwsServerPassword = "Admin!23",
                ObjectListFilePath = Path.Combine(Folder, "SNMPObjectList.csv"), CSVFilePath = Path.Combine(Folder, "SNMPTrapSource.csv"),
                AlarmTextPath = Path.Combine(Folder, "SNMPAlarmText.csv"), DeleteConfigurationAfterInitialization = true,
                StoreAlarmHistoryTimeLimit = 360, ReplaceSourceIPWithOctetIP = true, IgnoreAlarmWithoutIPAddress = true, SNMPTrapPort = trapPort,
                ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=master;User Id=sa;Password=Test!23",
                DatabaseName = "SNMPAlarmDB", NumberOfOidsPerRequest = 2
            };
            // prompts is assigned only after Execute has been enumerated to the end, so it stays
            // null until the run finishes.
            run = new Thread(() => prompts = processor.Execute().ToList());
            run.Start();
            return processor;
        }

        List<Prompt> Stop()
        {
            // Join must come before prompts is read, because the field is written by the run
            // thread.
            Processor.Cancel();
            run.Join();
            return prompts;
        }

        /// <summary>
        /// Sorted "AlternateId=Name" strings, so the two runs can be compared with Assert.Equal
        /// regardless of creation order.
        /// </summary>
        public static string[] Folders(SnmpManagementProcessor p) => p.EwsServerAdaptor.ContainerItems.Select(x => x.AlternateId + "=" + x.Name).OrderBy(x => x).ToArray();
        public static string[] Items(SnmpManagementProcessor p) => p.EwsServerAdaptor.ValueItems.Select(x => $"{x.AlternateId}={x.Name}:{x.Type}@{x.Parent?.AlternateId}").OrderBy(x => x).ToArray();

        /// <summary>
        /// The condition is checked before the deadline, so a condition that is already true
        /// returns at once; otherwise it polls every 100 ms and fails the test when time runs out.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        public static Process StartSnmpd(params string[] addresses)
        {
            var start = new ProcessStartInfo("/usr/sbin/snmpd", $"-f -Lf /dev/null -C -c {Example}/snmpd.conf " + string.Join(",", addresses.Select(a => $"udp:{a}:161")))
                { UseShellExecute = false };
            // A fresh persistent directory per start keeps each daemon's stored state separate.
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "snmpd-" + Guid.NewGuid().ToString("N"))).FullName;
            start.EnvironmentVariables["MIBS"] = "";
            var snmpd = Process.Start(start);
            // Nothing checks that the daemon is ready; the fixed wait gives it time to bind.
            Thread.Sleep(1500);
            return snmpd;
        }

        public static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read fully, then standard error; the caller gets both joined.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>Sends one SOAP operation to the running EWS server and returns the answer's body.</summary>
        public static XElement Soap(string operation, string body, string ns = "urn:ews:dataexchange", string contract = "IDataExchange")
        {
            using (var client = new WebClient())
            {
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = $"\"{ns.TrimEnd('/')}/{contract}/{operation}\"";
                var answer = client.UploadString(Endpoint, $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><{operation} xmlns=\"{ns}\">{body}</{operation}></s:Body></s:Envelope>");
                // The last child of the envelope is the Body, even if a Header comes before it.
                return XDocument.Parse(answer).Root.Elements().Last();
            }
        }

        /// <summary>
        /// Each matching element becomes a map from child name to text; a child with nested
        /// elements gives their concatenated text.
        /// </summary>
        public static List<Dictionary<string, string>> Records(XElement body, string name) =>
            body.Descendants().Where(x => x.Name.LocalName == name).Select(x => x.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)).ToList();

        public static Dictionary<string, string> GetValue(string id) =>
            Records(Soap("GetValues", $"<request><GetValuesItemIds><string>{id}</string></GetValuesItemIds></request>"), "ValueTypeStateful").Single();

        public void Dispose()
        {
            Stop();
            Sql.Stop();
            if (!snmpd.HasExited) snmpd.Kill();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<Fixture> { }
}
