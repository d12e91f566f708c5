/*
 * Hosts an EWS server that exposes SNMP device data and alarms, and keeps that server's device,
 * OID and alarm-text configuration in its stored data. Execute_Subclass sets things up in a fixed
 * order. It first copies settings into static fields and starts the server, because later steps
 * need the server id. It then loads trap sources into DeviceList, which PopulatePeers reads. Next
 * it fills SNMPPolling.SourceList, which CreatePvDevicesOids reads before saving, and deletes the
 * configuration files only after everything is saved. A background thread receives traps, while
 * the main loop re-checks device offline alarms every three seconds until cancelled.
 */
using SxL.Common;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using Mongoose.Common;
using System.ComponentModel;
using Mongoose.Common.Attributes;
using Mongoose.Ews.Server;

using Mongoose.Common.Data;
using System.Data;

using Ews.Common;
using System.Linq;
using Mongoose.Ews.Server.Data;
using System.Threading;
using System.Net.Sockets;

using SnmpSharpNet;
using BRARETIA.SnmpToEws;
using BRARETIA.SnmpToEws.Objects;
using Newtonsoft.Json;
using Mongoose.Process;
using System.IO;
using System.Data.SqlClient;

namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// Runs as a long-running process and a data store: GetDevices, SaveDevices, GetFriendlyNames
    /// and SaveFriendlyNames read and write per-server configuration keyed by the EWS server id.
    /// </summary>
    [ConfigurationDefaults("SNMPToEWS Processor", "Creates and manages an EWS Server for listening for trap messages and handles SNMP GET Polling of device data")]
    public class SnmpManagementProcessor : DataStore, ILongRunningProcess
    {
        
        #region Public Members
        
        /// <summary>
        /// Assigned in Execute_Subclass once the server has started; every method below that uses
        /// ServerId depends on this being set first.
        /// </summary>
        public EwsServerDataAdapter EwsServerAdaptor = null;
        #endregion
        #region Configuration Members
        //EWS Server Configuration
        [Required]
        [DefaultValue("SNMPToEWS")]
        [Tooltip("Name of the EWS Server to Create")]
        public string EwsServerName { get; set; }
        /// <summary>
        /// Used only when a new server has to be created; connecting to an existing server needs
        /// just the name and credentials.
        /// </summary>
        [Required]
        [DefaultValue("http://localhost:57788/EcoStruxure/DataExchange")]
        [Tooltip("EndPoint for EWS Server")]
        public string EwsServerEndPoint { get; set; }
        [Required]
        [DefaultValue("admin")]
        [Tooltip("User Name for EWS Server")]
        public string EwsServerUserName { get; set; }
        [Required]
        [EncryptedString]
        [DefaultValue("Admin!23")]
        [Tooltip("Password for EWS Server")]
        public string EwsServerPassword { get; set; }
        /// <summary>
        /// When this file exists it is the source of polled OIDs; otherwise the OIDs stored by a
        /// previous run are used.
        /// </summary>
        [Required]
        [DefaultValue(@"C:\ProgramData\SmartConnector\SNMP\SNMPObjectList.csv")]
        [Tooltip("File Path of Oject ID list")]
        public string ObjectListFilePath { get; set; }
        /// <summary>
        /// When this file exists it is the source of trap devices; otherwise stored devices marked
        /// as trap sources are used.
        /// </summary>
        [Required]
        [DefaultValue(@"C:\ProgramData\SmartConnector\SNMP\SNMPTrapSource.csv")]
        [Tooltip("Retrieve point list from CSV file with this path")]
        public string CSVFilePath { get; set; }
        /// <summary>
        /// An empty string skips friendly-name handling entirely.
        /// </summary>
        [Required]
        [DefaultValue(@"C:\ProgramData\SmartConnector\SNMP\SNMPAlarmText.csv")]
        [Tooltip("Retrieve OID alarm text list from CSV file with this path")]
        public string AlarmTextPath { get; set; }
        /// <summary>
        /// When true, the three CSV files are deleted after their contents are saved, so later
        /// starts rebuild from stored configuration.
        /// </summary>
        [Required]
        [DefaultValue(false)]
        public bool DeleteConfigurationAfterInitialization { get; set; }
        /// <summary>
        /// Passed to the cleanup of both alarm tables in the external database at every start.
        /// </summary>
        [Required]
        [DefaultValue(360)]
        [Tooltip("How long to store information on alarms (Days)")]
        public int StoreAlarmHistoryTimeLimit { get; set; }
        [Required]
        [DefaultValue(true)]
        public bool ReplaceSourceIPWithOctetIP { get; set; }
        [Required]
        [DefaultValue(true)]
        public bool IgnoreAlarmWithoutIPAddress { get; set; }
        [Required]
        [DefaultValue(162)]
        public int SNMPTrapPort { get; set; }
        /// <summary>
        /// Must point at the master catalog; InitialiseExternalDb derives the alarm database's
        /// connection string from it by text replacement.
        /// </summary>
        [Required]
        [EncryptedString]
        [DefaultValue("Data Source=localhost\\SQLEXPRESS;Initial Catalog=master;User Id=sa; Password=YOUR_PASSWORD")]
        [Tooltip("The ConnectionString of master database, catalog should stay as master")]
        public string ConnectionString { get; set; }
        [Required]
        [DefaultValue("SNMPAlarmDB")]
        public string DatabaseName { get; set; }
        /// <summary>
        /// Copied to the static GetNumberofOids at start; the range attribute limits it to 1
        /// through 50.
        /// </summary>
        [Required]
        [Range(1,50)]
        [DefaultValue(10)]
        [Tooltip("Specify the number of OIDS that needs to be sent per request for each devices.")]
        public int NumberOfOidsPerRequest { get; set; }

        #endregion
        #region Internals
        public List<SNMPData> valueItemList = new List<SNMPData>();
        public List<SNMPData> ContainerItemList = new List<SNMPData>();
        public Dictionary<string, SNMPData> ValueData = new Dictionary<string, SNMPData>();
        /// <summary>
        /// Static fields are shared by every instance in the process, so the lists below outlive
        /// one Execute and must be cleared before refilling.
        /// </summary>
        public static List<SNMPData> ValueList = new List<SNMPData>();
        public static List<SNMPData> ContainerList = new List<SNMPData>();
        /// <summary>
        /// Trap sources for this run, filled by PopulateDeviceList and turned into PeerList by
        /// PopulatePeers.
        /// </summary>
        public static List<SourceDevice> DeviceList = new List<SourceDevice>();
        /// <summary>
        /// Handed to the trap receiver on the background thread.
        /// </summary>
        public static List<USMPeer> PeerList = new List<USMPeer>();
       
        /// <summary>
        /// Static copies of configuration, set at the top of Execute_Subclass so code that holds no
        /// instance can read them.
        /// </summary>
        public static bool CheckCancelRequest = false;
        public static int GetNumberofOids;
        public static string GetConnectionString = "";
        public static string GetDatabaseName = "";
        public static bool ReplaceSourceIP = true;
        public static bool IgnoreAlarms = true;
        public static int trapPort = 162;
        public static EwsServerDataAdapter GetEwsServerDataAdapter = null;
        #endregion
        /// <summary>
        /// Any exception from the connect attempt, not only a missing server, leads to ConnectNew,
        /// which creates a server at EwsServerEndPoint with the same name and credentials.
        /// </summary>
        private EwsServerDataAdapter CreateEwsServerIfNotExist()
        {
            EwsServerDataAdapter ewsServerAdapter = null;
            try
            {
                ewsServerAdapter = EwsServerDataAdapter.ConnectExisting(this.EwsServerName, this.EwsServerUserName, this.EwsServerPassword);

                Logger.LogInfo("Connecting to existing EWS server successfully");
            }
            catch (Exception)
            {
                ewsServerAdapter = EwsServerDataAdapter.ConnectNew
                    (EwsServerName, EwsServerEndPoint, "ESInterfaceServer", EwsServerUserName,
                    EwsServerPassword, true, true, "BRARETIA.SnmpToEws.dll", "BRARETIA.SNMPToEWS.EwsServe.MyEwsServiceHost");
                Logger.LogInfo("No Exisiting EWS server, created a new EWS server instance");
            }
            
            return ewsServerAdapter;
        }
        
        
        
        #region Abstract Methods
        /// <summary>
        /// Runs until cancellation, then returns a single prompt: MayContinue after a normal stop,
        /// and MayNotContinue if the server could not start or a later step threw.
        /// </summary>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            this.CheckCancellationToken();

           

            // These copies must be taken before the trap thread starts and before the database and
            // polling steps, which read the static values.
            ReplaceSourceIP = this.ReplaceSourceIPWithOctetIP;
            IgnoreAlarms = this.IgnoreAlarmWithoutIPAddress;
            GetConnectionString = ConnectionString;
            GetDatabaseName = this.DatabaseName;
            trapPort = this.SNMPTrapPort;
            GetNumberofOids = this.NumberOfOidsPerRequest;

            Thread alarmThread;
            try
            {
                EwsServerAdaptor = CreateEwsServerIfNotExist();
                EwsServerAdaptor.StartServer();
                GetEwsServerDataAdapter = EwsServerAdaptor;
                Logger.LogInfo("the EWS server is started successfully");
            }
            catch (Exception e)
            {


                Logger.LogError(e.Message);
                // Returning here skips everything else, since no server id is available for the
                // stored configuration.
                return new List<Prompt>()
                {
                    new Prompt()
                    {
                        Message="EWS interface stoped unsuccessfully \n" + e.Message,
                        Severity = PromptSeverity.MayNotContinue
                    }
                };

            }

            #region data
            // Order matters: the peers are built from DeviceList, and the trap thread is handed
            // PeerList, so both must be filled before the thread starts.
            PopulateDeviceList();

            PopulatePeers();

            InitialiseExternalDb();

            alarmThread = new Thread(ReceiveAlarms);
            try
            {
                alarmThread.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                // A thread whose Start failed is aborted here; execution still goes on to build
                // the EWS items.
                alarmThread.Abort();
            }
            #endregion

             // A true result means the item tree failed to build; trap receiving stops, but device
             // saving and the offline loop still run.
             if(PopulateContainersAndItems())
            {
                alarmThread.Abort();
            }
            #region Executes
            try
            {

                // The OID devices are saved before the trap devices, so an IP that is both polled
                // and a trap source keeps its OIDs and gets the trap fields merged into the same
                // entry.
                CreatePvDevicesOids();
                CreatePvTrapDevices();
                CreatePvFriendlyNames();
                // Runs only after all three stores are saved, so deleting the files cannot lose
                // configuration.
                DeleteConfig();
                
                while (!this.IsCancellationRequested)
                {
                    // Waits 3000 ms between offline checks, so alarm states change at most every
                    // three seconds.
                    this.NoBusyWait(3000, true);
                    CreateOfflineAlarms();
                }
                return new List<Prompt>()
                {
                    new Prompt()
                    {
                        Message = "EWS interface stoped successfully",
                        Severity = PromptSeverity.MayContinue
                    }
                };
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                return new List<Prompt>()
                {
                    new Prompt()
                    {
                        Message="EWS interface stoped unsuccessfully \n" + e.Message,
                        Severity = PromptSeverity.MayNotContinue
                    }
                };
            }
            finally
            {
                // The finally runs on both the normal and the error return, so the server is
                // stopped and the trap thread aborted in either case.
                if (EwsServerAdaptor != null)
                {
                    EwsServerAdaptor.StopServer();
                }
                Logger.LogError("The EWS server is stopped");
                alarmThread.Abort();
            }
            #endregion
        }
        /// <summary>
        /// Reads the stored devices on each call, so a device's DeviceOffline flag is acted on at
        /// the next three-second tick. Each device gets at most one offline alarm item, which is
        /// raised or reset according to that flag.
        /// </summary>
        public void CreateOfflineAlarms()
        {
            this.ProcessorValueSource = Mongoose.Common.MongooseObjectFactory.Current.GetInstance<IProcessorValueDataSource>();

            Devices dev = GetDevices(EwsServerAdaptor.ServerId)??new Devices();
            foreach (DeviceJson dj in dev.DevicesJson)
            {

                // Both event types are looked up on every device pass and created if missing, so
                // they exist before any activate or reset uses them.
                var alarmEvent = EwsServerAdaptor.AlarmEventTypes.FirstOrDefault(x => x.Name == "Offline System");

                if (alarmEvent == null)
                {

                     EwsServerAdaptor.AddAlarmEventType("Offline System", "SNMP Comms Failure");

                     alarmEvent = EwsServerAdaptor.AlarmEventTypes.FirstOrDefault(x => x.Name == "Offline System");
                }

                var alarmEventR = EwsServerAdaptor.AlarmEventTypes.FirstOrDefault(x => x.Name == "Online System");

                if (alarmEventR == null)
                {

                    EwsServerAdaptor.AddAlarmEventType("Online System", "SNMP Comms Restored");

                    alarmEventR = EwsServerAdaptor.AlarmEventTypes.FirstOrDefault(x => x.Name == "Online System");
                }


                // The key ties the alarm to server and device: server id S and device IP X give
                // S/X/offline, and the lookup by this key stops duplicates across ticks.
                string alarmAltId = EwsServerAdaptor.ServerId+"/"+dj.IP+"/offline"; 
                var dItem = EwsServerAdaptor.AlarmItems.FirstOrDefault(a => a.AlternateId == alarmAltId);

                // The item is created only for devices with at least one polled OID; trap-only
                // devices get no offline alarm.
                if (dItem == null&&dj.OIDS.Count>0)
                {
                    
                    EwsServerAdaptor.AddAlarmItem(alarmAltId, "SNMP Device @ " + dj.FriendlyName + " [" + dj.IP + "] Offline Alarm - " + EwsServerAdaptor.ServerId, "Failed to communicate to snmp device [" + dj.IP + "]", null, AlarmTransitionModel.ActiveUnlatched, null);
                    dItem = EwsServerAdaptor.AlarmItems.FirstOrDefault(a => a.AlternateId == alarmAltId);
                }


                if (dj.DeviceOffline && dItem != null)
                {

                    // Activation is skipped when the alarm is already Active or Acknowledged, so
                    // repeated ticks do not raise it again.
                    if (dItem.State != EwsAlarmStateEnum.Active && dItem.State != EwsAlarmStateEnum.Acknowledged)
                        EwsServerAdaptor.ActivateAlarmItem(dItem, "Failed to communicate to snmp device [" + dj.IP + "]", alarmEvent, 100);
                    
                }
                else if (dItem!= null)
                {

                    // A reset is sent only when the alarm is currently Active or Acknowledged, so
                    // an online device produces no event on each tick.
                    if (dItem.State == EwsAlarmStateEnum.Active || dItem.State == EwsAlarmStateEnum.Acknowledged)
                        EwsServerAdaptor.ResetAlarmItem(dItem, "Communication restored to snmp device [" + dj.IP + "]",alarmEventR, 100);
                }

            }

        }
        /// <summary>
        /// Runs on the background thread. Catching here keeps a failure in trap receiving from
        /// ending the process, since an unhandled exception on a thread would.
        /// </summary>
        public void ReceiveAlarms()
        {
            ReceiveTrap ReceiveTrap = new ReceiveTrap();
            try
            {


                ReceiveTrap.ReceiveTrapAlarms(PeerList);
                

            }
            catch(Exception e)
            {
                Logger.LogError("When receiving trap alarms:"+e.Message);
            }
        }
        /// <summary>
        /// Merges the alarm-text CSV into the stored friendly names and saves the result.
        /// </summary>
        public void CreatePvFriendlyNames()
        {
            
                if (AlarmTextPath == "")
                {
                    return;
                }

                FriendlyNames fNames = GetFriendlyNames(EwsServerAdaptor.ServerId) ?? new FriendlyNames();
                // When the file exists, each of its rows replaces a stored name for the same OID, so
                // loading the same file on each start adds no duplicates and an edited text wins.
                if (File.Exists(AlarmTextPath))
                {
                    try
                    {
                        // The CSV must have OID and FriendlyText columns; a missing column throws
                        // inside the loop, and rows read before it are still saved below.
                        DataTable CSVData = ReadCSV.OpenCSV(AlarmTextPath);
                        foreach (DataRow row in CSVData.Rows)
                        {


                            FriendlyName f = new FriendlyName()
                            {
                                OID = row["OID"].ToString(),
                                Text = row["FriendlyText"].ToString()
                            };
                            fNames.Names.RemoveAll(n => n.OID == f.OID);
                            fNames.Names.Add(f);

                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                    }
                }
                else
                {
                    // Without the file nothing is saved, so the stored names stay as they are; the
                    // error is logged only when there are none.
                    if (fNames.Names.Count == 0)
                    {
                        Logger.LogError("No file for friendly trap alarm names and no saved configuration");
                    }
                    return;
                }
                SaveFriendlyNames(fNames, EwsServerAdaptor.ServerId);
            
        }

        /// <summary>
        /// Matches trap sources to stored devices by IP and overwrites the trap fields. Existing
        /// OIDs and FriendlyName are left untouched, and stored devices absent from DeviceList are
        /// kept.
        /// </summary>
        public void CreatePvTrapDevices()
        {



            Devices devs = GetDevices(EwsServerAdaptor.ServerId)??new Devices();

            foreach (SourceDevice Dev in DeviceList)
            {
                DeviceJson devExists = devs.DevicesJson.FirstOrDefault(id => id.IP == Dev.SourceIP);
                if (devExists == null)
                {
                    DeviceJson dev = new DeviceJson();

                    dev.IP = Dev.SourceIP;

                    dev.TrapSource = true;
                    dev.AuthMode = SNMPPolling.authMode(Dev.AuthMode);
                    dev.PrivMode = SNMPPolling.PrivMode(Dev.PrivMode);

                    dev.AuthPass = Dev.AuthPass;
                    dev.PrivPass = Dev.PrivPass;

                    dev.SecurityLevel = Dev.SecurityLevel;
                    dev.SourceName = Dev.SourceName;

                    dev.AlarmType = Dev.AlarmType;
                    // Convert.ToInt32 gives 0 for a null string and throws on non-numeric text;
                    // that exception is not caught here and ends Execute with a MayNotContinue
                    // prompt.
                    dev.Version = Convert.ToInt32(Dev.Version);

                    dev.User = Dev.User;

                    dev.EngineId = Dev.EngineID;
                    dev.Priority = Dev.Priority;
                    devs.DevicesJson.Add(dev);
                }
                else
                {
                    devExists.IP = Dev.SourceIP;
                    devExists.TrapSource = true;
                    devExists.AuthMode = SNMPPolling.authMode(Dev.AuthMode);
                    devExists.PrivMode = SNMPPolling.PrivMode(Dev.PrivMode);
                    devExists.AuthPass = Dev.AuthPass;
                    devExists.PrivPass = Dev.PrivPass;
                    devExists.SecurityLevel = Dev.SecurityLevel;
                    devExists.SourceName = Dev.SourceName;
                    devExists.AlarmType = Dev.AlarmType;
                    devExists.Version = Convert.ToInt32(Dev.Version);
                    devExists.User = Dev.User;

                    devExists.EngineId = Dev.EngineID;
                    devExists.Priority = Dev.Priority;
                }
            }
            SaveDevices(devs, EwsServerAdaptor.ServerId);
        }
        /// <summary>
        /// Brings the stored devices in line with the OID source list for this server. An unknown
        /// IP becomes a new device with that first OID, and for a known IP each missing OID is
        /// added. When the source list has no entry for this server, the stored devices are saved
        /// unchanged.
        /// </summary>
        public void CreatePvDevicesOids()
        {
            Devices devs = GetDevices(EwsServerAdaptor.ServerId)??new Devices();

            SNMPPolling.SourceList.TryGetValue(EwsServerAdaptor.ServerId,out var sourceList);
            if (sourceList != null)
            {
                foreach (SourceObject oid in sourceList)
                {

                    // A new device is created for the first row with a given IP; later rows with
                    // that IP take the else branch and are added to it.
                    if (devs.DevicesJson.FirstOrDefault(id => id.IP == oid.ServerIP) == null)
                    {
                        DeviceJson dev = new DeviceJson();
                        dev.IP = oid.ServerIP;
                        dev.FriendlyName = oid.DeviceFriendlyName;

                        DeviceOidsJson doids = new DeviceOidsJson();
                        doids.Version = Convert.ToInt32(oid.Version);
                        doids.OID = oid.OID;
                        doids.AuthPass = oid.AuthPass;
                        doids.PrivPass = oid.PrivPass;
                        doids.Community = oid.Community;
                        doids.ValueType = oid.ValueType;
                        doids.SecurityLevel = oid.SecurityLevel;
                        doids.AuthMode = SNMPPolling.authMode(oid.AuthMode);
                        doids.AuthModeString = oid.AuthMode;
                        doids.PrivMode = SNMPPolling.PrivMode(oid.PrivMode);
                        doids.PrivModeString = oid.PrivMode;
                        doids.User = oid.User;
                        doids.FriendlyName = oid.FriendlyName;
                        doids.DeviceFriendlyName = oid.DeviceFriendlyName;

                        dev.OIDS.Add(doids);

                        // The device's FriendlyName is set twice: first to the device's friendly
                        // name, then to the device name, as for its later OIDs. The second wins.
                        dev.FriendlyName = oid.DeviceName;
                        devs.DevicesJson.Add(dev);

                    }
                    else
                    {
                        // Every stored entry with this IP is updated, and each gets the same
                        // missing OID.
                        foreach (DeviceJson existingDev in devs.DevicesJson)
                        {
                            if (existingDev.IP == oid.ServerIP)
                            {
                                var ExistingOid = existingDev.OIDS.FirstOrDefault(id => id.OID == oid.OID);
                                // The device name from the latest row for this IP wins.
                                existingDev.FriendlyName = oid.DeviceName;
                                if (ExistingOid == null)
                                {
                                    DeviceOidsJson doids = new DeviceOidsJson();
                                    doids.Version = Convert.ToInt32(oid.Version);
                                    doids.OID = oid.OID;
                                    doids.AuthPass = oid.AuthPass;
                                    doids.PrivPass = oid.PrivPass;
                                    doids.Community = oid.Community;
                                    doids.ValueType = oid.ValueType;
                                    doids.SecurityLevel = oid.SecurityLevel;
                                    doids.AuthMode = SNMPPolling.authMode(oid.AuthMode);
                                    doids.AuthModeString = oid.AuthMode;
                                    doids.PrivMode = SNMPPolling.PrivMode(oid.PrivMode);
                                    doids.PrivModeString = oid.PrivMode;
                                    doids.User = oid.User;
                                    doids.FriendlyName = oid.FriendlyName;
                                    doids.DeviceFriendlyName = oid.DeviceFriendlyName;
                                    existingDev.OIDS.Add(doids);
                                }
                                // Runs once for each source row of this IP, so stale OIDs are
                                // pruned even when every current OID already exists.
                                CheckRemoveOid(existingDev);
                            }
                        }

                    }
                }
            }
            SaveDevices(devs, EwsServerAdaptor.ServerId);
        }
        /// <summary>
        /// Removes stored OIDs that are no longer listed for this device's IP. For example, with
        /// stored A, B and C and a source list of A and B for that IP, C is removed. Nothing is
        /// removed when the source list has no entry for this server.
        /// </summary>
        public void CheckRemoveOid(DeviceJson existingDev)
        {
            try
            {
                SNMPPolling.SourceList.TryGetValue(EwsServerAdaptor.ServerId, out var sourceList);
                var sourceListOids = sourceList?.Where(x => x.ServerIP == existingDev.IP).Select(x => x.OID);
                if (sourceListOids != null)
                {
                    // The list is materialized before removing, because removing from OIDS while
                    // enumerating the Where query would fail.
                    var removeOids = existingDev.OIDS.Where(x => !sourceListOids.Contains(x.OID)).ToList();
                    foreach (var oid in removeOids)
                    {
                        existingDev.OIDS.Remove(oid);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to Check and remove oids :: " + e);
            }
        }
        /// <summary>
        /// Returns true on failure and false on success; Execute_Subclass uses true to stop the
        /// trap thread.
        /// </summary>
        public bool PopulateContainersAndItems()
        {
            try
            {

                if (File.Exists(ObjectListFilePath))
                {
                    // The object CSV replaces the stored devices as the OID source when present,
                    // so an edited file takes effect at the next start.
                    SNMPPolling.getSourceObjectList(ObjectListFilePath);
                }
                else
                {
                    SNMPPolling.getSourceObjectListJson(GetDevices(EwsServerAdaptor.ServerId)??new Devices());
                }

                SNMPPolling.SourceList.TryGetValue(EwsServerAdaptor.ServerId,out var sourceList);


                MyEwsModelAdaptor model = new MyEwsModelAdaptor(this.EwsServerAdaptor);
                // Purging first means the item tree is rebuilt from the source list alone, so OIDs
                // removed from the source disappear from the server.
                model.Adapter.PurgeData();
                model.EnsureServerParameters();
                model.EnsureSupportedMethods();

                if (sourceList != null)
                {
                    foreach (SourceObject oid in    sourceList)
                    {
                        string src = oid.ServerIP;

                        string parentAlterId = "RootContainer";

                        // When no RootContainer item exists the lookup gives null, and each device
                        // folder is created with a null parent.
                        var parentContr = model.Adapter.ContainerItems.FirstOrDefault(x => x.AlternateId == parentAlterId);


                        // One folder per device IP, for example RootContainer/X for IP X, named
                        // with the device's friendly name and IP.
                        parentAlterId += "/" + src;
                        model.EnsureContainerItem(parentAlterId, oid.DeviceFriendlyName + " [" + oid.ServerIP + "]", null, EwsContainerTypeEnum.Folder, parentContr);



                        string altId = oid.FriendlyName;
                        EwsValueTypeEnum valueType = EwsValueTypeEnum.String;

                        // Matching is case-sensitive: Int or Integer, Double, Bool and DateTime
                        // map to their EWS types, and anything else, including null or int,
                        // becomes String.
                        if (oid.ValueType == "Int" || oid.ValueType == "Integer")
                        {
                            valueType = EwsValueTypeEnum.Integer;
                        }
                        else if (oid.ValueType == "Double")
                        {
                            valueType = EwsValueTypeEnum.Double;
                        }
                        else if (oid.ValueType == "Bool")
                        {
                            valueType = EwsValueTypeEnum.Boolean;
                        }
                        else if (oid.ValueType == "DateTime")
                        {
                            valueType = EwsValueTypeEnum.DateTime;
                        }
                        else
                        {
                            valueType = EwsValueTypeEnum.String;
                        }

                        // Looks up the folder ensured above so the value item is placed under its
                        // device's IP.
                        var contItem = model.Adapter.ContainerItems.FirstOrDefault(x => x.AlternateId == "RootContainer/" + src);

                        // Each OID becomes a read-only, non-forceable value item keyed by IP/OID,
                        // with the OID's friendly name, starting in Good state.
                        model.EnsureValueItem(oid.ServerIP + "/" + oid.OID, altId, null,     valueType, contItem, null, EwsValueWriteableEnum.ReadOnly, EwsValueForceableEnum.NotForceable, EwsValueStateEnum.Good);
                    }

                }

            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes only the files that exist. After deletion, the next start falls back to stored
        /// devices, stored OIDs and stored friendly names.
        /// </summary>
        public void DeleteConfig()
        {
            if (this.DeleteConfigurationAfterInitialization)
            {
                if (File.Exists(ObjectListFilePath))
                {

                    File.Delete(ObjectListFilePath);
                }

                if (File.Exists(CSVFilePath))
                {
                    File.Delete(CSVFilePath);
                }
                if (File.Exists(AlarmTextPath))
                {
                    File.Delete(AlarmTextPath);
                }
            }
        }

        public void PopulatePeers()
        {
            try
            {
                // A null result leaves PeerList as it was; a failure is logged and startup
                // continues with the previous peers.
                var peers = DataStore.ConvertToPeers(DeviceList);
                if (peers != null)
                {
                    // The static PeerList is refilled, so a second Execute in the same process
                    // does not add the peers again.
                    PeerList.Clear();
                    PeerList.AddRange(peers);
                }
            }
            catch(Exception e)
            {
                Logger.LogError(e.Message);
            }
        }

        /// <summary>
        /// Creates the alarm database if needed and trims old SNMP and EWS alarm records by the
        /// configured day limit. Failures are logged only, and startup goes on without the
        /// database.
        /// </summary>
        public void InitialiseExternalDb()
        {
            try
            {
                SetDatabase Database = new SetDatabase();
                Database.MasterConnectionString = this.ConnectionString;
                // Swaps the catalog name in the text, for example Initial Catalog=master becomes
                // Initial Catalog=SNMPAlarmDB with the default DatabaseName.
                Database.ConnectionString = this.ConnectionString.Replace("master", GetDatabaseName);
                Database.CreateDatabase();
                Database.ClearOldSNMPAlarms(StoreAlarmHistoryTimeLimit);
                Database.ClearOldEWSAlarms(StoreAlarmHistoryTimeLimit);
            }
            catch(Exception e)
            {
                Logger.LogError(e.Message);
            }
        }

        /// <summary>
        /// Fills DeviceList from the trap-source CSV when present, otherwise from stored devices
        /// flagged as trap sources; the fallback needs EwsServerAdaptor to be started already.
        /// </summary>
        public void PopulateDeviceList()
        {
            // The static DeviceList is refilled on each Execute in the same process.
            DeviceList.Clear();
            if (File.Exists(CSVFilePath))
            {

                
                try
                {
                    // Every row must have all twelve columns read below; a missing column throws,
                    // and rows added before it stay in the list.
                    DataTable CSVData = ReadCSV.OpenCSV(CSVFilePath);
                    foreach (DataRow row in CSVData.Rows)
                    {
                        DeviceList.Add(new SourceDevice()
                        {
                            SourceIP = row["SourceIP"].ToString(),
                            SourceName = row["SourceName"].ToString(),
                            Priority = row["Priority"].ToString(),
                            AlarmType = row["AlarmType"].ToString(),
                            EngineID = row["EngineID"].ToString(),
                            Version = row["Version"].ToString(),
                            User = row["User"].ToString(),
                            AuthPass = row["AuthPass"].ToString(),
                            PrivPass = row["PrivPass"].ToString(),
                            SecurityLevel = row["SecurityLevel"].ToString(), 
                            AuthMode = row["AuthMode"].ToString(), 
                            PrivMode = row["PrivMode"].ToString()
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }

            }
            else
            {
                Devices devs = GetDevices(EwsServerAdaptor.ServerId) ?? new Devices();
                if (devs.DevicesJson.Count == 0)
                {
                    Logger.LogError("Trap source csv doesn't exist and no stored configuration present");
                    return;
                }
                foreach (DeviceJson dev in devs.DevicesJson)
                {
                    // Only devices saved with TrapSource set count, so devices known only through
                    // polled OIDs are not turned into trap peers.
                    if (dev.TrapSource)
                    {
                        DeviceList.Add(new SourceDevice()
                        {
                            SourceIP = dev.IP,
                            SourceName = dev.SourceName,
                            Priority = dev.Priority,
                            AlarmType = dev.AlarmType,
                            EngineID = dev.EngineId,
                            Version = dev.Version.ToString(),
                            User = dev.User,
                            AuthPass = dev.AuthPass,
                            PrivPass = dev.PrivPass,
                            SecurityLevel = dev.SecurityLevel,
                            AuthMode = dev.AuthMode.ToString(),
                            PrivMode = dev.PrivMode.ToString()
                        });
                    }

                }
            }
        }
        #endregion
    }


}
