/*
 * Holds SNMP-derived items in a simple model, keeps the current model in a process-wide cache, and
 * builds the EWS server's containers and value items from it. CacheDatabase.Update stores each
 * model it receives, but raises _OnModelChanged only on its first call after Init and then
 * detaches every handler. MyEwsModelAdaptor.CreateEwsModel purges the adapter and sets the server
 * parameters. It then creates one container per ContainerItem under the root and one value item
 * per valueItem, placed under the container whose ID matches its ParentNode. The Ensure methods
 * add an item when its alternate id is not found and otherwise overwrite its fields.
 */
using System;
using System.Collections.Generic;
using Ews.Common;
using Ews.Server.Contract;
using Mongoose.Ews.Server.Data;
using Mongoose.Ews.Server.Data.Shared;
using Mongoose.Ews.Server.Processor;
using Mongoose.Common.Data;
using SxL.Common;
using System.Data.SqlClient;
using Mongoose.Process;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BRARETIA.SnmpToEws.Objects;
using System.Timers;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// Carries the same two lists as MyDataModel, but nothing here initialises them, so they stay
    /// null until assigned.
    /// </summary>
    public class SNMPStructure
    {
          public List<SNMPData> valueItem { get; set; }
  
    public List<SNMPData> ContainerItem { get; set; }
    }
    /// <summary>
    /// In CreateEwsModel, ID becomes a container's path segment or a value item's alternate id.
    /// ParentNode is matched against a container ID, and Type sets the EWS value type.
    /// </summary>
    public class SNMPData {
        
        public string Name{get;set;}
        
        public string Value {get;set;}
        
        public string Description {get;set;}
        
        public string ID {get;set;}
        
        public string ParentNode {get;set;}
        
        public EwsValueTypeEnum Type{get;set;}
    }
    
    public class MyDataModel {
        /// <summary>
        /// Both lists start empty so that the loops in CreateEwsModel never meet a null list;
        /// ContainerList is not read anywhere here.
        /// </summary>
        public MyDataModel()
        {
            valueItem=new List<SNMPData>();
            ContainerItem=new List<SNMPData>();
        }
    public List<SNMPData> valueItem { get; set; }
    
    public List<SNMPData> ContainerItem { get; set; }
    
    public String ContainerList { get; set; }
    }

    /// <summary>
    /// Singleton holding the current data model;
    /// the model is replaced when a new one arrives.
    /// </summary>
    public class CacheDatabase
    {
        public delegate void ModelUpdateHandler(MyDataModel model);
        /// <summary>
        /// Raised at most once per Init, because Update sets it to null right after invoking it.
        /// </summary>
        public event ModelUpdateHandler _OnModelChanged;
        /// <summary>
        /// Created lazily inside getInstance under Obj_Lock, so concurrent first calls still share
        /// one instance.
        /// </summary>
        private static CacheDatabase _instance = null;
        private static readonly object Obj_Lock = new object();
        private MyDataModel _DataModel;
        /// <summary>
        /// False until the first Update after Init; while true, Update only replaces the stored
        /// model.
        /// </summary>
        private bool _InitEWSModel;
        private bool _status;
        private CacheDatabase() { }
        private CacheDatabase(CacheDatabase database) { }

        public static CacheDatabase getInstance()
        {
            lock (Obj_Lock)
            {
                if (_instance == null)
                {
                    _instance = new CacheDatabase(); 
                }
                return _instance;
            }
        }
        /// <summary>
        /// Read and written under the same Obj_Lock as the instance and the model update.
        /// </summary>
        public bool ServerConnStatus
        {
            get
            {
                lock (Obj_Lock)
                {
                    return _status;
                }
            }
            set
            {
                lock (Obj_Lock)
                {
                    _status = value;
                }
            }
         
        }

        /// <summary>
        /// Replaces the stored model with an empty one and clears the flag, without taking
        /// Obj_Lock, so the next Update raises the event again.
        /// </summary>
        public void Init()
        {            
            _DataModel = new MyDataModel();
            _InitEWSModel = false;
        }
        /// <summary>
        /// The handler runs while Obj_Lock is held, so any other thread calling getInstance,
        /// ServerConnStatus or Update waits until it returns.
        /// </summary>
        public void Update(MyDataModel model)
        {
            lock (Obj_Lock)
            {
                _DataModel = model;
                if (!_InitEWSModel)
                {
                    _OnModelChanged(model);
                    Logger.LogInfo("Update the EWS Model");
                    // Clearing the event detaches every subscriber, so later models never reach
                    // them.
                    _OnModelChanged = null; 
                    _InitEWSModel = true;
                }
            }
        }
    }
    class MyEwsModelAdaptor
    {
        public EwsServerDataAdapter Adapter { get; set; }
        /// <summary>
        /// Every operation goes through the given adapter, which is kept in the public Adapter
        /// property.
        /// </summary>
        public MyEwsModelAdaptor(EwsServerDataAdapter adapter)
        {
            Adapter = adapter;
        }

        public void CreateEwsModel(MyDataModel model )
        {
            // Purging first means the items are rebuilt from this model alone. Within one run, a
            // repeated ID reaches the modify branch and overwrites the earlier item.
            Adapter.PurgeData();
            var valueitems = new List<EwsValueItem>();     
            // Root level servers
            EnsureServerParameters();
            EnsureSupportedMethods();
            foreach (var item in model.ContainerItem)
            {
                var itemId = item.ID;
                var rpath = "RootContainer";
                // Finds the root by the alternate id that EnsureServerParameters has just set.
                // Every container in the loop is placed directly under this root.
                var rcontainer = Adapter.ContainerItems.FirstOrDefault(x => x.AlternateId == rpath);
                // For example, ID "5" gives the alternate id "RootContainer/5".
                var path = rpath + "/" + itemId;
                try
                {                    
                    
                    EnsureContainerItem(path, item.Name, item.Description, EwsContainerTypeEnum.Org, rcontainer); 
                }
                catch (Exception ex)
                {
                    // A failing container is logged and skipped, and the loop continues with the
                    // rest.
                    Logger.LogError(ex.Message);
                }
            }
            
            foreach (var item in model.valueItem)
            {
                var name = item.Name;
                var itemId = item.ID;
                var type = item.Type;
                var path = item.ParentNode;
                // ParentNode "5" finds the container "RootContainer/5"; with no match, parent
                // stays null and is passed on as is.
                var parent = Adapter.ContainerItems.FirstOrDefault(x => x.AlternateId == "RootContainer/" + path);
                try
                {
                    // The value item's alternate id is the bare ID, not a path, so two values with
                    // the same ID in different containers end up as one item.
                    EnsureValueItem(itemId, name, item.Description,type,parent);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            }
        }       

        /// <summary>
        /// Sets the root container's alternate id "RootContainer", which the lookups in
        /// CreateEwsModel rely on, and a page size of 1000.
        /// </summary>
        public void EnsureServerParameters()
        {
            Adapter.ModifyServerIsAutoStart(true);
            Adapter.ModifyServerAllowCookies(true);
            Adapter.ModifyServerPageSize(1000);
            Adapter.ModifyServerRootContainerItemAlternateId("RootContainer");
            Adapter.ModifyServerRootContainerItemDescription("All folders derive from here");
            EnsureSupportedMethods();
        }

        public void EnsureSupportedMethods()
        {
            // Each flag sets whether the server offers that EWS method; for example, SetValues is
            // offered and ForceValues is not.
            Adapter.ModifyServerSupportedMethods(new EwsServerMethods
            {
                AcknowledgeAlarmEvents = true,
                ForceValues = false,
                GetAlarmEventTypes = true,
                GetAlarmEvents = true,
                GetAlarmHistory = false,
                GetContainerItems = true,
                GetEnums = false,
                GetHierarchicalInformation = false,
                GetHistory = true,
                GetItems = true,
                GetNotification = true,
                GetUpdatedAlarmEvents = true,
                GetValues = true,
                GetWebServiceInformation = true,
                Unsubscribe = false,
                Subscribe = false,
                Renew = true,
                SetValues = true,
                UnforceValues = false
            });
        }

        /// <summary>
        /// Only the add branch replaces a null name with altId. The modify branch passes name,
        /// description, type and parent as given, and each call hands the returned item to the
        /// next.
        /// </summary>
        public EwsContainerItem EnsureContainerItem(string altId, string name, string description = null, EwsContainerTypeEnum type = EwsContainerTypeEnum.Org, EwsContainerItem parent = null)
        {
            var item = this.Adapter.ContainerItems.FirstOrDefault(x => x.AlternateId == altId);
            if (item == null)
            {
                return this.Adapter.AddContainerItem(altId, name ?? altId, description,type, parent);
            }

            // Name
            item = this.Adapter.ModifyContainerItemName(item, name);

            // Description
            item = this.Adapter.ModifyContainerItemDescription(item, description);

            // Type
            item = this.Adapter.ModifyContainerItemType(item, type);

            // Parent
            item = this.Adapter.ModifyContainerItemParent(item, parent);

            return item;
        }

        /// <summary>
        /// The defaults create an unwriteable, unforceable Double value. defaultState is used only
        /// when the item is added; the modify branch leaves the existing state alone.
        /// </summary>
        public EwsValueItem EnsureValueItem(string altId, string name, string description = null,
    EwsValueTypeEnum type = EwsValueTypeEnum.Double, EwsContainerItem parent = null, string unit = null,
    EwsValueWriteableEnum writeable = EwsValueWriteableEnum.Unwriteable, EwsValueForceableEnum forceable = EwsValueForceableEnum.Unforceable,
    EwsValueStateEnum defaultState = EwsValueStateEnum.Normal)
        {
            var item = this.Adapter.ValueItems.FirstOrDefault(x => x.AlternateId == altId);
            if (item == null)
            {
                return this.Adapter.AddValueItem(
                    altId,
                    name ?? altId,
                    description,
                    type,
                    writeable,
                    forceable,
                    defaultState,
                    unit,
                    parent);
            }

            // Name
            item = this.Adapter.ModifyValueItemName(item, name);

            // Description
            item = this.Adapter.ModifyValueItemDescription(item, description);

            // Type
            item = this.Adapter.ModifyValueItemType(item, type);

            // Writeable
            item = this.Adapter.ModifyValueItemWriteable(item, writeable);

            // Forceable
            item = this.Adapter.ModifyValueItemForceable(item, forceable);
            
            // Unit
            item = this.Adapter.ModifyValueItemUnit(item, unit);

            // Parent
            item = this.Adapter.ModifyValueItemParent(item, parent);

            return item;
        }

        /// <summary>
        /// valueItem is used only when the item is created; an existing history item gets a new
        /// name, description and parent only.
        /// </summary>
        private EwsHistoryItem EnsureHistoryItem(string altId, string name, string description,
      EwsValueItem valueItem, EwsContainerItem parent = null)
        {
            var item = this.Adapter.HistoryItems.FirstOrDefault(x => x.AlternateId == altId);
            if (item == null)
            {
                return this.Adapter.AddHistoryItem(altId, name ?? altId, description, valueItem, true, parent);
            }

            // Name
            item = this.Adapter.ModifyHistoryItemName(item, name);

            // Description
            item = this.Adapter.ModifyHistoryItemDescription(item, description);

            // Parent
            item = this.Adapter.ModifyHistoryItemParent(item, parent);

            return item;
        }

        /// <summary>
        /// Vitem and the transition model are used only when the alarm item is created; an existing
        /// item gets a new name, description and parent only.
        /// </summary>
        private EwsAlarmItem EnsureAlarmItem(string altId, string name, string description = null,
      EwsValueItem Vitem = null, AlarmTransitionModel model = AlarmTransitionModel.UborU, EwsContainerItem parent = null)
        {
            var item = this.Adapter.AlarmItems.FirstOrDefault(x => x.AlternateId == altId);
            if (item == null)
            {
                return this.Adapter.AddAlarmItem(altId, name ?? altId, description, Vitem, model, parent);
            }

            // Name
            item = this.Adapter.ModifyAlarmItemName(item, name);

            // Description
            item = this.Adapter.ModifyAlarmItemDescription(item, description);


            // Parent
            item = this.Adapter.ModifyAlarmItemParent(item, parent);

            return item;
        }
    }
}
