/*
 * Persists one DeviceConfig per machine as DPAPI-encrypted JSON and derives a machine fingerprint
 * from the registry. Every read and update waits on one single-slot semaphore, so an update reads
 * the file, applies one change and writes it back without another call interleaving. A missing,
 * undecryptable or malformed file reads as a new DeviceConfig, so callers get an object rather
 * than null.
 */
using Microsoft.Win32;
using Soltetra.DeviceAgent.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Soltetra.DeviceAgent.Services
{
    // Keeps the POS link and the printer preference of this machine as JSON protected with DPAPI
    // (LocalMachine scope: the agent runs as a Windows service) in %ProgramData%\Soltetra\DeviceAgent.
    public class SecureDeviceStore
    {
        /// <summary>
        /// A semaphore rather than lock, because the guarded sections await file I/O.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly string _filePath;

        public SecureDeviceStore()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Soltetra", "DeviceAgent");
            // Creates the folder if absent so the first write succeeds.
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, "device.dat");
            // Computed once; the registry is not read again for this instance.
            HardwareFingerprint = ComputeHardwareFingerprint();
        }

        public string HardwareFingerprint { get; }

        public async Task<DeviceConfig> GetConfigAsync()
        {
            // Shares the gate with UpdateAsync, so a read cannot see a half-written file.
            await _gate.WaitAsync();
            try
            {
                return await ReadAsync();
            }
            finally
            {
                _gate.Release();
            }
        }

        public Task<DeviceConfig> SaveDeviceAsync(SaveDeviceRequest request)
        {
            // Stamps the current UTC time; every link field comes from the request, nulls
            // included.
            return UpdateAsync(config => Link(config, request, DateTime.UtcNow));
        }

        public Task<DeviceConfig> ClearDeviceAsync()
        {
            // Nulls every link field and the link time; printer name and width stay.
            return UpdateAsync(config => Link(config, new SaveDeviceRequest(), null));
        }

        public Task<DeviceConfig> SavePrinterPreferenceAsync(string printerName, int? paperWidthMm)
        {
            return UpdateAsync(config =>
            {
                config.DefaultPrinterName = printerName;
                // Null or any other width keeps the stored one, but the printer name is always
                // replaced, even by null.
                if (paperWidthMm is 58 or 80)
                {
                    config.PaperWidthMm = paperWidthMm.Value;
                }
            });
        }

        // Copies the POS link (token, equipo, sucursal, punto de venta); the printer preference stays.
        private static void Link(DeviceConfig config, SaveDeviceRequest link, DateTime? linkedAtUtc)
        {
            config.DeviceToken = link.DeviceToken;
            config.EquipoId = link.EquipoId;
            config.EquipoCodigo = link.EquipoCodigo;
            config.EquipoNombre = link.EquipoNombre;
            config.EmpresaConfigId = link.EmpresaConfigId;
            config.SucursalId = link.SucursalId;
            config.SucursalNombre = link.SucursalNombre;
            config.PuntoVentaId = link.PuntoVentaId;
            config.PuntoVentaNombre = link.PuntoVentaNombre;
            config.VinculadoEnUtc = linkedAtUtc;
        }

        /// <summary>
        /// The returned object is the one just written, not a reread of the file.
        /// </summary>
        private async Task<DeviceConfig> UpdateAsync(Action<DeviceConfig> change)
        {
            await _gate.WaitAsync();
            try
            {
                var config = await ReadAsync();
                change(config);
                var json = JsonSerializer.SerializeToUtf8Bytes(config);
                // LocalMachine scope ties the blob to this machine, not to a user account.
                await File.WriteAllBytesAsync(_filePath, ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine));
                return config;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<DeviceConfig> ReadAsync()
        {
            if (!File.Exists(_filePath))
            {
                return new DeviceConfig();
            }

            try
            {
                var json = ProtectedData.Unprotect(await File.ReadAllBytesAsync(_filePath), null, DataProtectionScope.LocalMachine);
                // Deserialize returns null for the JSON literal null, hence the fallback.
                return JsonSerializer.Deserialize<DeviceConfig>(json) ?? new DeviceConfig();
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException)
            {
                return new DeviceConfig();
            }
        }

        /// <summary>
        /// SHA-256 of "MachineName|MachineGuid" as 64 uppercase hex characters. The 64-bit registry
        /// view makes a 32-bit process read the same key.
        /// </summary>
        private static string ComputeHardwareFingerprint()
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var machineGuid = cryptography?.GetValue("MachineGuid") as string ?? string.Empty;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{machineGuid}"));
            return Convert.ToHexString(hash);
        }
    }
}
