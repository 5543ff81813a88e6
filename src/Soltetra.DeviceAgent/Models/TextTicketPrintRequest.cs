/*
 * Plain-text ticket input mirroring BuildEscPosTicketBytes' parameters (title, lines, width, cut),
 * plus target printer and spooler job name.
 */
using System.Collections.Generic;

namespace Soltetra.DeviceAgent.Models
{
    public class TextTicketPrintRequest
    {
        public string PrinterName { get; set; }
        public string Title { get; set; }
        public List<string> Lines { get; set; }
        public int? PaperWidthMm { get; set; }
        public bool CutPaper { get; set; }
        public string JobName { get; set; }
    }
}
