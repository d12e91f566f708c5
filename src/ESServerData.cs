/*
 * Static holders for a username, password, EWS endpoint and base URL, all null until assigned.
 */
namespace BRARETIA.SNMPToEWS
{
    public static class ESServerData
    {
        public static string username = null;
        public static string password = null;
        public static string ewsendpoint = null;
        public static string baseurl = null;
    }
}
