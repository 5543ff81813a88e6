/*
 * Outcome that SendRawBytes returns: a success flag and readable message.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class PrintResultResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }
}
