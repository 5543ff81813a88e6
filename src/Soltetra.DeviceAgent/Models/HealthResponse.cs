/*
 * Reply to a status check: service name and version, machine, platform and fingerprint, link
 * summary, default printer, HTTPS state and a UTC timestamp.
 */
using System;

namespace Soltetra.DeviceAgent.Models
{
    public class HealthResponse
    {
        public bool Ok { get; set; }
        public string Service { get; set; }
        public string Version { get; set; }
        public string MachineName { get; set; }
        public string Platform { get; set; }
        public string HardwareFingerprint { get; set; }
        public bool HasDevice { get; set; }
        public string EquipoNombre { get; set; }
        public string SucursalNombre { get; set; }
        public string DefaultPrinterName { get; set; }
        public bool HttpsActive { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
}
