/*
 * Printer choice and optional width; the store keeps only 58 or 80.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class SetDefaultPrinterRequest
    {
        public string PrinterName { get; set; }
        public int? PaperWidthMm { get; set; }
    }
}
