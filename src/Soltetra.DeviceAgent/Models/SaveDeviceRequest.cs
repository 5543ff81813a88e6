/*
 * Link fields that SecureDeviceStore.Link copies one by one; an empty instance nulls them all,
 * which is how ClearDeviceAsync unlinks.
 */
namespace Soltetra.DeviceAgent.Models
{
    public class SaveDeviceRequest
    {
        public string DeviceToken { get; set; }
        public int? EquipoId { get; set; }
        public string EquipoCodigo { get; set; }
        public string EquipoNombre { get; set; }
        public int? EmpresaConfigId { get; set; }
        public int? SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public int? PuntoVentaId { get; set; }
        public string PuntoVentaNombre { get; set; }
    }
}
