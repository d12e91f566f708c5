/*
 * Response object carrying one message string for the EwsServe namespace.
 */
namespace SNMPToEWS.EwsServe
{
    public class DoSomethingResponse
    {
        public string ResponseMessage { get; set; }
    }
}
