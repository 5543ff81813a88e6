/*
 * Reply listing the printers from ListPrinters with the stored default printer and paper width,
 * plus status and message.
 */
using System.Collections.Generic;

namespace Soltetra.DeviceAgent.Models
{
    public class PrintersResponse
    {
        public bool Ok { get; set; }
        public string DefaultPrinterName { get; set; }
        public int PaperWidthMm { get; set; }
        public List<PrinterInfo> Printers { get; set; } = new List<PrinterInfo>();
        public string Message { get; set; }
    }
}
