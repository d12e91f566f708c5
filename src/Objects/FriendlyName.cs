/*
 * Pairs an OID string with display text for that OID.
 */
namespace BRARETIA.SnmpToEws.Objects
{
    public class FriendlyName
    {
        public string OID { get; set; }
        public string Text { get; set; }
    }
}
