/*
 * List of OID display names saved and read per server; starts empty.
 */
using System.Collections.Generic;

namespace BRARETIA.SnmpToEws.Objects
{
    public class FriendlyNames
    {
        public List<FriendlyName> Names { get; set; }
        public FriendlyNames()
        {
            Names = new List<FriendlyName>();
        }
    }
}
