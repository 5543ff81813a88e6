/*
 * Reply carrying the device link state. It has the same link and printer fields as DeviceConfig,
 * plus Ok, HasDevice, the machine name, the hardware fingerprint and a message.
 */
using System;

namespace Soltetra.DeviceAgent.Models
{
    public class DeviceAgentResponse
    {
        public bool Ok { get; set; }
        public bool HasDevice { get; set; }
        public string DeviceToken { get; set; }
        public int? EquipoId { get; set; }
        public string EquipoCodigo { get; set; }
        public string EquipoNombre { get; set; }
        public int? EmpresaConfigId { get; set; }
        public int? SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public int? PuntoVentaId { get; set; }
        public string PuntoVentaNombre { get; set; }
        public DateTime? VinculadoEnUtc { get; set; }
        public string DefaultPrinterName { get; set; }
        /// <summary>
        /// Not nullable here, unlike the request types, so an unset width reads as zero.
        /// </summary>
        public int PaperWidthMm { get; set; }
        public string MachineName { get; set; }
        public string HardwareFingerprint { get; set; }
        public string Message { get; set; }
    }
}
