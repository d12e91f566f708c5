// Stand-in for the processor host's EWS server data libraries (Ews.Common, Mongoose.Ews.Server.Data).
// Written from this project's callers: an in-memory EWS server model whose StartServer loads the
// service host type the processor names and opens it over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Ews.Common;
using Ews.Server.Contract;
using Mongoose.Ews.Server.Data.Shared;
using SxL.Common;

namespace Ews.Common
{
    public enum EwsValueTypeEnum { String, Integer, Double, Boolean, DateTime }
    public enum EwsValueStateEnum { Good, Bad, Normal }
    public enum EwsContainerTypeEnum { Folder, Org }
    public enum EwsValueWriteableEnum { ReadOnly, Unwriteable }
    public enum EwsValueForceableEnum { NotForceable, Unforceable }
    public enum EwsAlarmStateEnum { Normal = 0, Active = 1, Acknowledged = 2 }

    public static class EwsEnumExtensions
    {
        public static string ToEwsString(this EwsValueStateEnum state) => state.ToString();
    }
}

namespace Mongoose.Ews.Server.Data.Shared
{
    public class EwsServerMethods
    {
        public bool AcknowledgeAlarmEvents { get; set; }
        public bool ForceValues { get; set; }
        public bool GetAlarmEventTypes { get; set; }
        public bool GetAlarmEvents { get; set; }
        public bool GetAlarmHistory { get; set; }
        public bool GetContainerItems { get; set; }
        public bool GetEnums { get; set; }
        public bool GetHierarchicalInformation { get; set; }
        public bool GetHistory { get; set; }
        public bool GetItems { get; set; }
        public bool GetNotification { get; set; }
        public bool GetUpdatedAlarmEvents { get; set; }
        public bool GetValues { get; set; }
        public bool GetWebServiceInformation { get; set; }
        public bool Unsubscribe { get; set; }
        public bool Subscribe { get; set; }
        public bool Renew { get; set; }
        public bool SetValues { get; set; }
        public bool UnforceValues { get; set; }
    }
}

namespace Mongoose.Ews.Server.Data
{
    public enum AlarmTransitionModel { ActiveUnlatched, UborU }

    public abstract class EwsItem
    {
        public string AlternateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EwsContainerItem Parent { get; set; }
    }

    public class EwsContainerItem : EwsItem { public EwsContainerTypeEnum Type { get; set; } }

    public class EwsValueItem : EwsItem
    {
        public EwsValueTypeEnum Type { get; set; }
        public EwsValueWriteableEnum Writeable { get; set; }
        public EwsValueForceableEnum Forceable { get; set; }
        public EwsValueStateEnum State { get; set; }
        public string Unit { get; set; }
        public string Value { get; set; }
    }

    public class EwsHistoryItem : EwsItem { public EwsValueItem ValueItem { get; set; } }

    public class EwsAlarmItem : EwsItem
    {
        public EwsValueItem ValueItem { get; set; }
        public AlarmTransitionModel TransitionModel { get; set; }
        public EwsAlarmStateEnum State { get; set; }
    }

    public class EwsAlarmEventType
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class EwsAlarmEvent
    {
        public string Id { get; set; }
        public EwsAlarmItem AlarmItem { get; set; }
        public EwsAlarmEventType EventType { get; set; }
        public EwsAlarmStateEnum State { get; set; }
        public string Message { get; set; }
        public int Priority { get; set; }
        public DateTime TimeStamp { get; set; }

        public AlarmEventsType ToAlarmEventsType() => new AlarmEventsType
        {
            ID = Id, SourceID = AlarmItem.AlternateId, SourceName = AlarmItem.Name, Message = Message,
            State = ((int)State).ToString(), Acknowledgeable = "1", TimeStampOccurrence = TimeStamp,
            TimeStampTransition = TimeStamp, Priority = Priority.ToString(), Type = EventType?.Name
        };
    }

    /// <summary>One EWS server's configuration and data, as the host keeps it.</summary>
    public class EwsServer
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Realm { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AssemblyFile { get; set; }
        public string ServiceHostTypeName { get; set; }
        public bool IsAutoStart { get; set; }
        public bool AllowCookies { get; set; }
        public int PageSize { get; set; }
        public string RootContainerItemAlternateId { get; set; }
        public EwsServerMethods SupportedMethods { get; set; }
        public readonly List<EwsContainerItem> ContainerItems = new List<EwsContainerItem>();
        public readonly List<EwsValueItem> ValueItems = new List<EwsValueItem>();
        public readonly List<EwsHistoryItem> HistoryItems = new List<EwsHistoryItem>();
        public readonly List<EwsAlarmItem> AlarmItems = new List<EwsAlarmItem>();
        public readonly List<EwsAlarmEventType> AlarmEventTypes = new List<EwsAlarmEventType>();
        public readonly List<EwsAlarmEvent> AlarmEvents = new List<EwsAlarmEvent>();
        public int UpdatedAlarmEventsSent;
        internal EwsServiceHost Host;
    }

    public class EwsServerDataAdapter
    {
        static readonly Dictionary<string, EwsServer> Servers = new Dictionary<string, EwsServer>();
        public EwsServer Server { get; }
        public EwsServerDataAdapter(EwsServer server) { Server = server; }

        public static EwsServerDataAdapter ConnectExisting(string name, string userName, string password)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(name, out var server) || server.UserName != userName || server.Password != password)
                    throw new InvalidOperationException($"No EWS server named {name}");
                return new EwsServerDataAdapter(server);
            }
        }

        public static EwsServerDataAdapter ConnectNew(string name, string address, string realm, string userName, string password,
            bool isAutoStart, bool allowCookies, string assemblyFile, string serviceHostTypeName)
        {
            var server = new EwsServer { Name = name, Address = address, Realm = realm, UserName = userName, Password = password,
                IsAutoStart = isAutoStart, AllowCookies = allowCookies, AssemblyFile = assemblyFile, ServiceHostTypeName = serviceHostTypeName };
            lock (Servers) Servers[name] = server;
            return new EwsServerDataAdapter(server);
        }

        /// <summary>Derived from the server name, so it stays the same across restarts.</summary>
        public string ServerId => new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Server.Name))).ToString();

        public void StartServer()
        {
            if (Server.Host != null) return;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(Server.AssemblyFile))
                ?? Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Server.AssemblyFile));
            var type = assembly.GetType(Server.ServiceHostTypeName, true);
            var host = (EwsServiceHost)Activator.CreateInstance(type, Server);
            host.Open();
            Server.Host = host;
            Logger.LogInfo($"EWS server {Server.Name} listening at {Server.Address}");
        }

        public void StopServer()
        {
            var host = Server.Host;
            Server.Host = null;
            if (host == null) return;
            try { host.Close(); } catch (Exception) { host.Abort(); }
        }

        public void PurgeData()
        {
            Server.ContainerItems.Clear(); Server.ValueItems.Clear(); Server.HistoryItems.Clear(); Server.AlarmItems.Clear();
            Server.AlarmEvents.Clear(); Server.UpdatedAlarmEventsSent = 0;
        }

        public List<EwsContainerItem> ContainerItems => Server.ContainerItems;
        public List<EwsValueItem> ValueItems => Server.ValueItems;
        public List<EwsHistoryItem> HistoryItems => Server.HistoryItems;
        public List<EwsAlarmItem> AlarmItems => Server.AlarmItems;
        public List<EwsAlarmEventType> AlarmEventTypes => Server.AlarmEventTypes;
        public List<EwsAlarmEvent> AlarmEvents => Server.AlarmEvents;

        public void ModifyServerIsAutoStart(bool value) => Server.IsAutoStart = value;
        public void ModifyServerAllowCookies(bool value) => Server.AllowCookies = value;
        public void ModifyServerPageSize(int value) => Server.PageSize = value;
        public void ModifyServerSupportedMethods(EwsServerMethods value) => Server.SupportedMethods = value;

        /// <summary>The root container is a container item with this alternate id.</summary>
        public void ModifyServerRootContainerItemAlternateId(string altId)
        {
            var root = ContainerItems.FirstOrDefault(x => x.AlternateId == Server.RootContainerItemAlternateId);
            if (root == null) ContainerItems.Add(root = new EwsContainerItem { Name = Server.Name, Type = EwsContainerTypeEnum.Folder });
            root.AlternateId = Server.RootContainerItemAlternateId = altId;
        }

        public void ModifyServerRootContainerItemDescription(string description) =>
            ContainerItems.First(x => x.AlternateId == Server.RootContainerItemAlternateId).Description = description;

        public EwsContainerItem AddContainerItem(string altId, string name, string description, EwsContainerTypeEnum type, EwsContainerItem parent)
        {
            var item = new EwsContainerItem { AlternateId = altId, Name = name, Description = description, Type = type, Parent = parent };
            ContainerItems.Add(item);
            Logger.LogInfo($"Container item {altId} \"{name}\" added");
            return item;
        }

        public EwsValueItem AddValueItem(string altId, string name, string description, EwsValueTypeEnum type, EwsValueWriteableEnum writeable,
            EwsValueForceableEnum forceable, EwsValueStateEnum state, string unit, EwsContainerItem parent)
        {
            var item = new EwsValueItem { AlternateId = altId, Name = name, Description = description, Type = type, Writeable = writeable,
                Forceable = forceable, State = state, Unit = unit, Parent = parent };
            ValueItems.Add(item);
            Logger.LogInfo($"Value item {altId} \"{name}\" ({type}) added under {parent?.AlternateId}");
            return item;
        }

        public EwsHistoryItem AddHistoryItem(string altId, string name, string description, EwsValueItem valueItem, bool enabled, EwsContainerItem parent)
        {
            var item = new EwsHistoryItem { AlternateId = altId, Name = name, Description = description, ValueItem = valueItem, Parent = parent };
            HistoryItems.Add(item);
            return item;
        }

        public EwsAlarmItem AddAlarmItem(string altId, string name, string description, EwsValueItem valueItem, AlarmTransitionModel model, EwsContainerItem parent)
        {
            var item = new EwsAlarmItem { AlternateId = altId, Name = name, Description = description, ValueItem = valueItem, TransitionModel = model, Parent = parent };
            AlarmItems.Add(item);
            return item;
        }

        public void AddAlarmEventType(string name, string description) => AlarmEventTypes.Add(new EwsAlarmEventType { Name = name, Description = description });

        public void ActivateAlarmItem(EwsAlarmItem item, string message, EwsAlarmEventType eventType, int priority) =>
            RecordAlarmEvent(item, EwsAlarmStateEnum.Active, message, eventType, priority);

        public void ResetAlarmItem(EwsAlarmItem item, string message, EwsAlarmEventType eventType, int priority) =>
            RecordAlarmEvent(item, EwsAlarmStateEnum.Normal, message, eventType, priority);

        void RecordAlarmEvent(EwsAlarmItem item, EwsAlarmStateEnum state, string message, EwsAlarmEventType eventType, int priority)
        {
            item.State = state;
            lock (AlarmEvents)
                AlarmEvents.Add(new EwsAlarmEvent { Id = Guid.NewGuid().ToString(), AlarmItem = item, EventType = eventType, State = state,
                    Message = message, Priority = priority, TimeStamp = DateTime.Now });
            Logger.LogInfo($"Alarm {item.AlternateId} {state}: {message} ({eventType?.Name})");
        }

        static T Modify<T>(T item, Action<T> change) { change(item); return item; }
        public EwsContainerItem ModifyContainerItemName(EwsContainerItem item, string name) => Modify(item, x => x.Name = name);
        public EwsContainerItem ModifyContainerItemDescription(EwsContainerItem item, string description) => Modify(item, x => x.Description = description);
        public EwsContainerItem ModifyContainerItemType(EwsContainerItem item, EwsContainerTypeEnum type) => Modify(item, x => x.Type = type);
        public EwsContainerItem ModifyContainerItemParent(EwsContainerItem item, EwsContainerItem parent) => Modify(item, x => x.Parent = parent);
        public EwsValueItem ModifyValueItemName(EwsValueItem item, string name) => Modify(item, x => x.Name = name);
        public EwsValueItem ModifyValueItemDescription(EwsValueItem item, string description) => Modify(item, x => x.Description = description);
        public EwsValueItem ModifyValueItemType(EwsValueItem item, EwsValueTypeEnum type) => Modify(item, x => x.Type = type);
        public EwsValueItem ModifyValueItemWriteable(EwsValueItem item, EwsValueWriteableEnum writeable) => Modify(item, x => x.Writeable = writeable);
        public EwsValueItem ModifyValueItemForceable(EwsValueItem item, EwsValueForceableEnum forceable) => Modify(item, x => x.Forceable = forceable);
        public EwsValueItem ModifyValueItemUnit(EwsValueItem item, string unit) => Modify(item, x => x.Unit = unit);
        public EwsValueItem ModifyValueItemParent(EwsValueItem item, EwsContainerItem parent) => Modify(item, x => x.Parent = parent);
        public EwsHistoryItem ModifyHistoryItemName(EwsHistoryItem item, string name) => Modify(item, x => x.Name = name);
        public EwsHistoryItem ModifyHistoryItemDescription(EwsHistoryItem item, string description) => Modify(item, x => x.Description = description);
        public EwsHistoryItem ModifyHistoryItemParent(EwsHistoryItem item, EwsContainerItem parent) => Modify(item, x => x.Parent = parent);
        public EwsAlarmItem ModifyAlarmItemName(EwsAlarmItem item, string name) => Modify(item, x => x.Name = name);
        public EwsAlarmItem ModifyAlarmItemDescription(EwsAlarmItem item, string description) => Modify(item, x => x.Description = description);
        public EwsAlarmItem ModifyAlarmItemParent(EwsAlarmItem item, EwsContainerItem parent) => Modify(item, x => x.Parent = parent);
    }
}
