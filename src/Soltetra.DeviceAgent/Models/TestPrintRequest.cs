/*
 * Test print options: printer, paper width and whether to cut.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class TestPrintRequest
    {
        public string PrinterName { get; set; }
        public int? PaperWidthMm { get; set; }
        public bool? CutPaper { get; set; }
    }
}
