/*
 * One printer from ListPrinters, flagged when it matches the default.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class PrinterInfo
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }
}
