/*
 * Asks for pre-encoded bytes, given as Base64, to be printed raw.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class RawPrintRequest
    {
        public string PrinterName { get; set; }
        public string RawBase64 { get; set; }
        public string JobName { get; set; }
    }
}
