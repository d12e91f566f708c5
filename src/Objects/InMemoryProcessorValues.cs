/*
 * Process-wide cache of device lists by processor name, created on first use by DataStore.
 */
using SnmpSharpNet;
using System.Collections.Concurrent;

namespace BRARETIA.SnmpToEws.Objects
{
    public static class InMemoryProcessorValues
    {
        public static ConcurrentDictionary<string, Devices> PvDictItems { get; set; }
    }
}
