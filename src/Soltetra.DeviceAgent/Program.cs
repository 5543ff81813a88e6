/*
 * Runs a Windows-only local agent that serves a small HTTP API on the loopback address, with HTTPS
 * added when a certificate loads, so browser pages can store a POS device link and print ESC/POS
 * tickets on Windows printers. Main builds the host as a Windows service and registers
 * SecureDeviceStore and WindowsRawPrinterService as singletons that every endpoint shares. It
 * configures Kestrel from the "Agent" section, then adds the private-network and CORS middleware
 * ahead of the endpoints. Most endpoints first read the stored config. The print endpoints pick a
 * printer from the request or the stored default, get the bytes by decoding or building them, and
 * pass them to the printer service. IsAllowedOrigin is the CORS origin predicate.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Soltetra.DeviceAgent.Models;
using Soltetra.DeviceAgent.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

internal class Program
{
    private static void Main(string[] args)
    {
        // The guard runs before any host setup, so a non-Windows start fails at once instead of
        // partway through.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Soltetra.DeviceAgent solo es compatible con Windows.");
        }

        // A Windows service usually starts with a working directory other than the install folder,
        // so the content root is pinned to the executable's folder, where configuration files are
        // looked up.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // Sets the service name the host runs under. When the process is started from a console
        // rather than by the service manager, this call leaves normal console hosting in place.
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "SoltetraDeviceAgent";
        });

        // Registers the "Agent" section for injection as IOptions. The separate binding below is
        // still needed because Kestrel and CORS are configured before the container is built.
        builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
        builder.Services.AddSingleton<SecureDeviceStore>();
        builder.Services.AddSingleton<WindowsRawPrinterService>();
        builder.Services.AddCors();

        // Kestrel dual: HTTP loopback 17890 (estricto 127.0.0.1) + HTTPS loopback 17891 si hay certificado.
        var agentOptions = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
        // Captured by the Kestrel callback and set only after the HTTPS listener is added. The
        // /health endpoint reads it later to report whether HTTPS is on.
        var httpsActive = false;

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // A missing, zero or negative port in configuration falls back to 17890, and HTTPS
            // does the same with 17891.
            var httpPort = agentOptions.HttpPort > 0 ? agentOptions.HttpPort : 17890;
            // IPAddress.Loopback is the IPv4 loopback only, so the agent does not listen on ::1 or
            // on any network interface.
            kestrel.Listen(IPAddress.Loopback, httpPort);

            // HTTPS is tried only when it is enabled and the certificate path is not blank.
            // Otherwise only the HTTP listener exists.
            if (agentOptions.HttpsEnabled && !string.IsNullOrWhiteSpace(agentOptions.CertificatePath))
            {
                if (File.Exists(agentOptions.CertificatePath))
                {
                    try
                    {
                        // A null password is passed as empty. MachineKeySet keeps the private key
                        // in the machine key store rather than a user profile, which matters when
                        // running under a service account.
                        var cert = new X509Certificate2(agentOptions.CertificatePath, agentOptions.CertificatePassword ?? string.Empty,
                            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                        var httpsPort = agentOptions.HttpsPort > 0 ? agentOptions.HttpsPort : 17891;
                        kestrel.Listen(IPAddress.Loopback, httpsPort, listenOptions =>
                        {
                            listenOptions.UseHttps(cert);
                        });
                        httpsActive = true;
                    }
                    catch (Exception ex)
                    {
                        // Any load failure, such as a wrong password or a corrupt file, is written
                        // to stderr and swallowed. Startup continues with HTTP only and
                        // httpsActive stays false.
                        Console.Error.WriteLine($"[Soltetra.DeviceAgent] No se pudo cargar el certificado HTTPS ({agentOptions.CertificatePath}): {ex.Message}");
                    }
                }
                else
                {
                    Console.WriteLine($"[Soltetra.DeviceAgent] Certificado HTTPS no encontrado en {agentOptions.CertificatePath}. Solo HTTP loopback activo.");
                }
            }
        });

        var app = builder.Build();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Soltetra.DeviceAgent");
        logger.LogInformation("Soltetra.DeviceAgent iniciado en 127.0.0.1:{HttpPort} (HTTPS={HttpsActive} puerto {HttpsPort})", agentOptions.HttpPort, httpsActive, agentOptions.HttpsPort);

        // Registered before UseCors so the header is already on the response when the CORS
        // middleware answers a preflight. That lets pages on public origins reach this
        // private-network agent in browsers that send the Access-Control-Request-Private-Network
        // header.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.TryGetValue("Access-Control-Request-Private-Network", out var requestPrivateNetwork) &&
                string.Equals(requestPrivateNetwork.ToString(), "true", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            await next();
        });

        app.UseCors(policy =>
        {
            // Origins are checked on every request against the snapshot of AllowedOrigins taken at
            // startup, so configuration edits need a restart. Any method and header is allowed
            // once the origin passes.
            policy.SetIsOriginAllowed(origin => IsAllowedOrigin(origin, agentOptions.AllowedOrigins))
                .AllowAnyMethod()
                .AllowAnyHeader();
        });

        // Reports the service state and whether a device link exists without returning the token
        // itself. HasDevice is true only when the stored token is not blank.
        app.MapGet("/health", async (SecureDeviceStore store) =>
        {
            var config = await store.GetConfigAsync();
            return Results.Ok(new HealthResponse
            {
                Ok = true,
                Service = "Soltetra.DeviceAgent",
                Version = "1.0.0",
                MachineName = Environment.MachineName,
                Platform = Environment.OSVersion.VersionString,
                HardwareFingerprint = store.HardwareFingerprint,
                HasDevice = !string.IsNullOrWhiteSpace(config.DeviceToken),
                EquipoNombre = config.EquipoNombre,
                SucursalNombre = config.SucursalNombre,
                DefaultPrinterName = config.DefaultPrinterName,
                HttpsActive = httpsActive,
                TimestampUtc = DateTime.UtcNow
            });
        });

        app.MapGet("/api/device", async (SecureDeviceStore store) =>
        {
            var config = await store.GetConfigAsync();
            // The token is returned only when it is not blank, and as null otherwise. The other
            // link fields are copied from the config as they are.
            var hasDevice = !string.IsNullOrWhiteSpace(config.DeviceToken);
            return Results.Ok(new DeviceAgentResponse
            {
                Ok = true,
                HasDevice = hasDevice,
                DeviceToken = hasDevice ? config.DeviceToken : null,
                EquipoId = config.EquipoId,
                EquipoCodigo = config.EquipoCodigo,
                EquipoNombre = config.EquipoNombre,
                EmpresaConfigId = config.EmpresaConfigId,
                SucursalId = config.SucursalId,
                SucursalNombre = config.SucursalNombre,
                PuntoVentaId = config.PuntoVentaId,
                PuntoVentaNombre = config.PuntoVentaNombre,
                VinculadoEnUtc = config.VinculadoEnUtc,
                DefaultPrinterName = config.DefaultPrinterName,
                PaperWidthMm = config.PaperWidthMm,
                MachineName = Environment.MachineName,
                HardwareFingerprint = store.HardwareFingerprint,
                Message = hasDevice
                    ? $"Equipo vinculado localmente ({config.SucursalNombre ?? config.EquipoNombre ?? "POS"})."
                    : "No hay vínculo POS almacenado en este equipo."
            });
        });

        app.MapPost("/api/device", async (SaveDeviceRequest request, SecureDeviceStore store) =>
        {
            // A missing body or a blank token is rejected before the store is touched, so a failed
            // request never overwrites an existing link.
            if (request == null || string.IsNullOrWhiteSpace(request.DeviceToken))
            {
                return Results.BadRequest(new DeviceAgentResponse
                {
                    Ok = false,
                    HasDevice = false,
                    HardwareFingerprint = store.HardwareFingerprint,
                    Message = "El campo deviceToken es obligatorio."
                });
            }

            // The response is built from the config the store returns after saving, not from the
            // request, so it shows what was actually persisted.
            var config = await store.SaveDeviceAsync(request);

            return Results.Ok(new DeviceAgentResponse
            {
                Ok = true,
                HasDevice = true,
                DeviceToken = config.DeviceToken,
                EquipoId = config.EquipoId,
                EquipoCodigo = config.EquipoCodigo,
                EquipoNombre = config.EquipoNombre,
                EmpresaConfigId = config.EmpresaConfigId,
                SucursalId = config.SucursalId,
                SucursalNombre = config.SucursalNombre,
                PuntoVentaId = config.PuntoVentaId,
                PuntoVentaNombre = config.PuntoVentaNombre,
                VinculadoEnUtc = config.VinculadoEnUtc,
                DefaultPrinterName = config.DefaultPrinterName,
                PaperWidthMm = config.PaperWidthMm,
                MachineName = Environment.MachineName,
                HardwareFingerprint = store.HardwareFingerprint,
                Message = "Vínculo POS protegido con DPAPI en este equipo."
            });
        });

        app.MapDelete("/api/device", async (SecureDeviceStore store) =>
        {
            // Only printer preferences are echoed from the returned config, and HasDevice is
            // forced to false for the cleared link.
            var config = await store.ClearDeviceAsync();
            return Results.Ok(new DeviceAgentResponse
            {
                Ok = true,
                HasDevice = false,
                DefaultPrinterName = config.DefaultPrinterName,
                PaperWidthMm = config.PaperWidthMm,
                MachineName = Environment.MachineName,
                HardwareFingerprint = store.HardwareFingerprint,
                Message = "Vínculo POS eliminado de este equipo."
            });
        });

        app.MapGet("/api/printers", async (SecureDeviceStore store, WindowsRawPrinterService printerService) =>
        {
            var config = await store.GetConfigAsync();
            // The stored preference is passed along with the listing. The reported default falls
            // back to the Windows default printer only when no preference has been saved.
            var printers = printerService.ListPrinters(config.DefaultPrinterName);
            return Results.Ok(new PrintersResponse
            {
                Ok = true,
                DefaultPrinterName = config.DefaultPrinterName ?? printerService.GetWindowsDefaultPrinter(),
                PaperWidthMm = config.PaperWidthMm,
                Printers = printers,
                Message = $"{printers.Count} impresora(s) detectada(s)."
            });
        });

        app.MapPost("/api/printers/default", async (SetDefaultPrinterRequest request, SecureDeviceStore store, WindowsRawPrinterService printerService) =>
        {
            if (request == null || string.IsNullOrWhiteSpace(request.PrinterName))
            {
                return Results.BadRequest(new PrintersResponse
                {
                    Ok = false,
                    Message = "Debe especificar el nombre de la impresora."
                });
            }

            // The list is fetched without a preference because it is used only to check the
            // request. Names are compared trimmed and case-insensitively.
            var printers = printerService.ListPrinters(null);
            var target = printers.FirstOrDefault(p => string.Equals(p.Name, request.PrinterName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return Results.NotFound(new PrintersResponse
                {
                    Ok = false,
                    Printers = printers,
                    Message = $"No se encontró la impresora '{request.PrinterName.Trim()}' en Windows."
                });
            }

            // Saves target.Name, the spelling Windows reports, rather than the request text. For
            // example, a request of " pos-80 " that matches "POS-80" stores "POS-80".
            var config = await store.SavePrinterPreferenceAsync(target.Name, request.PaperWidthMm);
            // The list is fetched again with the new default so the response reflects the saved
            // choice.
            var refreshed = printerService.ListPrinters(config.DefaultPrinterName);
            return Results.Ok(new PrintersResponse
            {
                Ok = true,
                DefaultPrinterName = config.DefaultPrinterName,
                PaperWidthMm = config.PaperWidthMm,
                Printers = refreshed,
                Message = $"Impresora '{config.DefaultPrinterName}' ({config.PaperWidthMm}mm) guardada como predeterminada."
            });
        });

        app.MapPost("/api/print/raw", async (RawPrintRequest request, SecureDeviceStore store, WindowsRawPrinterService printerService) =>
        {
            if (request == null || string.IsNullOrWhiteSpace(request.RawBase64))
            {
                return Results.BadRequest(new PrintResultResponse
                {
                    Ok = false,
                    Message = "Debe enviar rawBase64 con comandos ESC/POS."
                });
            }

            byte[] rawBytes;
            try
            {
                // Surrounding whitespace is trimmed before decoding. Malformed Base64 throws
                // FormatException, which is turned into a 400 instead of an unhandled error.
                rawBytes = Convert.FromBase64String(request.RawBase64.Trim());
            }
            catch (FormatException)
            {
                return Results.BadRequest(new PrintResultResponse
                {
                    Ok = false,
                    Message = "El campo rawBase64 no tiene formato Base64 válido."
                });
            }

            var config = await store.GetConfigAsync();
            // The requested printer name is passed with the stored default to the printer service.
            // A null result is sent on as an empty name, and the printer service builds the
            // failure response.
            var printer = printerService.ResolvePrinterName(request.PrinterName, config.DefaultPrinterName);
            var response = printerService.SendRawBytes(printer ?? string.Empty, rawBytes, request.JobName);
            // The printer service's own result becomes the response body either way: 200 when Ok,
            // otherwise 400.
            return response.Ok ? Results.Ok(response) : Results.BadRequest(response);
        });

        app.MapPost("/api/print/text", async (TextTicketPrintRequest request, SecureDeviceStore store, WindowsRawPrinterService printerService) =>
        {
            // A request needs either a non-blank title or at least one line; either one alone is
            // enough.
            if (request == null || (string.IsNullOrWhiteSpace(request.Title) && (request.Lines == null || request.Lines.Count == 0)))
            {
                return Results.BadRequest(new PrintResultResponse
                {
                    Ok = false,
                    Message = "Debe enviar título o líneas para imprimir."
                });
            }

            var config = await store.GetConfigAsync();
            // Only 58 or 80 from the request is honored. Any other value, such as 76 or null,
            // falls back to the stored width.
            var width = request.PaperWidthMm is 58 or 80 ? request.PaperWidthMm.Value : config.PaperWidthMm;
            var rawBytes = WindowsRawPrinterService.BuildEscPosTicketBytes(
                request.Title,
                request.Lines ?? new List<string>(),
                width,
                request.CutPaper);

            var printer = printerService.ResolvePrinterName(request.PrinterName, config.DefaultPrinterName);
            // Jobs without a name are submitted as "Soltetra Ticket".
            var response = printerService.SendRawBytes(printer ?? string.Empty, rawBytes, request.JobName ?? "Soltetra Ticket");
            return response.Ok ? Results.Ok(response) : Results.BadRequest(response);
        });

        app.MapPost("/api/print/test", async (TestPrintRequest request, SecureDeviceStore store, WindowsRawPrinterService printerService) =>
        {
            var config = await store.GetConfigAsync();
            // With a null request the pattern test fails, so .Value is read only when the request
            // exists and holds 58 or 80. Otherwise the stored width is used.
            var width = request?.PaperWidthMm is 58 or 80 ? request.PaperWidthMm.Value : config.PaperWidthMm;
            var printer = printerService.ResolvePrinterName(request?.PrinterName, config.DefaultPrinterName);
            // The ticket echoes the resolved printer, the width and the branch link, with
            // placeholder text where nothing is stored, so a printout shows which settings the
            // agent used. The time is local, not UTC.
            var lines = new List<string>
            {
                $"Equipo: {Environment.MachineName}",
                $"Sucursal: {config.SucursalNombre ?? "(No vinculado aún)"}",
                $"POS: {config.PuntoVentaNombre ?? "-"}",
                $"Impresora: {printer ?? "Sin impresora"}",
                $"Ancho papel: {width} mm",
                $"Fecha local: {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
                "",
                "Impresion termica silenciosa OK."
            };

            var rawBytes = WindowsRawPrinterService.BuildEscPosTicketBytes(
                "SOLTETRA VENTAS - PRUEBA POS",
                lines,
                width,
                request?.CutPaper ?? true);
            var response = printerService.SendRawBytes(printer ?? string.Empty, rawBytes, "Soltetra Test Ticket");
            return response.Ok ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Blocks until the host stops, for example when the service manager stops the service.
        app.Run();
    }

    /// <summary>
    /// Returns true for a loopback origin on any scheme or port, before the configured list is
    /// read. Otherwise it returns true only for an exact match or a wildcard match against a
    /// configured entry, and false for a blank origin or an empty list.
    /// </summary>
    internal static bool IsAllowedOrigin(string origin, IReadOnlyCollection<string> configuredPatterns)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        if (Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            // Host alone is compared, so a loopback origin passes whatever its scheme or port.
            if (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (configuredPatterns == null || configuredPatterns.Count == 0)
        {
            return false;
        }

        // Whitespace and trailing slashes are stripped from both the origin and each entry, so a
        // trailing slash on either side does not block a match.
        var trimmed = origin.Trim().TrimEnd('/');
        foreach (var raw in configuredPatterns)
        {
            // Blank entries in the list are skipped rather than treated as matching everything.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var candidate = raw.Trim().TrimEnd('/');
            if (string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (candidate.Contains('*'))
            {
                // Regex.Escape turns each star into "\*", which is replaced by ".*" and anchored
                // at both ends. For example, "*.b" becomes "^.*\.b$", which matches "a.b" but not
                // "a.bc". Other characters keep their literal meaning.
                var escaped = "^" + System.Text.RegularExpressions.Regex.Escape(candidate).Replace("\\*", ".*") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, escaped, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
