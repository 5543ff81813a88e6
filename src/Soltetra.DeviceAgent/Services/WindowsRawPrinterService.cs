/*
 * Wraps the Win32 spooler through P/Invoke: it enumerates printers, reads the Windows default,
 * picks the printer for a job and writes a byte buffer as one RAW document. Printer choice falls
 * from the requested name to the stored default to the Windows default, and ListPrinters uses the
 * last two to flag its default entry. Ticket bytes come from a separate static builder, so callers
 * pass BuildEscPosTicketBytes' output to SendRawBytes. Spooler failures come back as
 * PrintResultResponse messages, not exceptions.
 */
using Soltetra.DeviceAgent.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Soltetra.DeviceAgent.Services
{
    // Lists the Windows printers and sends RAW (ESC/POS) jobs through the print spooler (winspool.drv).
    public class WindowsRawPrinterService
    {
        /// <summary>
        /// Local printers plus the network printer connections.
        /// </summary>
        private const int PrinterEnumLocal = 0x2;
        private const int PrinterEnumConnections = 0x4;

        public List<PrinterInfo> ListPrinters(string defaultPrinterName)
        {
            var defaultName = string.IsNullOrWhiteSpace(defaultPrinterName) ? GetWindowsDefaultPrinter() : defaultPrinterName;
            var printers = new List<PrinterInfo>();
            // Sizing call: with no buffer it only reports the bytes needed, so its result is
            // ignored.
            EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, IntPtr.Zero, 0, out var needed, out _);
            // Zero means nothing to list or an outright failure; the list comes back empty.
            if (needed == 0)
            {
                return printers;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // If this call fails, for instance because printers were added after sizing, the
                // list stays empty.
                if (EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, needed, out needed, out var returned))
                {
                    // Entries lie back to back; PtrToStructure copies their strings, which point
                    // into this buffer, before it is freed.
                    var size = Marshal.SizeOf<PrinterInfo4>();
                    for (var i = 0; i < returned; i++)
                    {
                        var name = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size).PrinterName;
                        // Case-insensitive, so a stored "pos-58" flags "POS-58".
                        printers.Add(new PrinterInfo
                        {
                            Name = name,
                            IsDefault = string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return printers;
        }

        public string GetWindowsDefaultPrinter()
        {
            var length = 0;
            // A null buffer makes the call set length to the characters needed.
            GetDefaultPrinter(null, ref length);
            // Zero means Windows has no default printer.
            if (length == 0)
            {
                return null;
            }

            var buffer = new StringBuilder(length);
            return GetDefaultPrinter(buffer, ref length) ? buffer.ToString() : null;
        }

        public string ResolvePrinterName(string requested, string configuredDefault)
        {
            if (!string.IsNullOrWhiteSpace(requested))
            {
                // Trimmed, so "  POS-58  " becomes "POS-58"; whitespace-only input falls through
                // to the defaults.
                return requested.Trim();
            }

            // The stored default is returned untrimmed; the Windows default may be null.
            return string.IsNullOrWhiteSpace(configuredDefault) ? GetWindowsDefaultPrinter() : configuredDefault;
        }

        public PrintResultResponse SendRawBytes(string printerName, byte[] bytes, string jobName)
        {
            // Catches the null ResolvePrinterName gives when no printer is configured at all.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return new PrintResultResponse
                {
                    Ok = false,
                    Message = "No hay impresora indicada ni predeterminada en este equipo."
                };
            }

            // SetLastError on the import lets GetLastWin32Error report this call's own error.
            if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            {
                return new PrintResultResponse
                {
                    Ok = false,
                    Message = $"No se pudo abrir la impresora '{printerName}': {new Win32Exception(Marshal.GetLastWin32Error()).Message}"
                };
            }

            var written = 0;
            var error = 0;
            try
            {
                // RAW tells the spooler to pass the bytes through unchanged, so the ESC/POS codes
                // arrive as built.
                var document = new DocInfo1 { DocName = string.IsNullOrWhiteSpace(jobName) ? "Soltetra POS" : jobName, Datatype = "RAW" };
                // Returns the job id, zero on failure.
                if (StartDocPrinter(handle, 1, document) == 0)
                {
                    error = Marshal.GetLastWin32Error();
                }
                else
                {
                    if (!StartPagePrinter(handle))
                    {
                        error = Marshal.GetLastWin32Error();
                    }
                    else
                    {
                        if (!WritePrinter(handle, bytes, bytes.Length, out written))
                        {
                            error = Marshal.GetLastWin32Error();
                        }

                        // Page and document are ended even after a failed write, page first,
                        // before the handle closes in the finally.
                        EndPagePrinter(handle);
                    }

                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }

            // A short write fails even without an error code: 120 of 200 bytes reports failure.
            if (error != 0 || written != bytes.Length)
            {
                return new PrintResultResponse
                {
                    Ok = false,
                    Message = $"La impresora '{printerName}' recibió {written} de {bytes.Length} bytes: {new Win32Exception(error).Message}"
                };
            }

            return new PrintResultResponse
            {
                Ok = true,
                Message = $"Impresión enviada a '{printerName}' ({bytes.Length} bytes)."
            };
        }

        // ESC/POS ticket: ESC @, the title centred and bold, the lines wrapped at the paper's columns
        // (32 for 58 mm, 48 for 80 mm), a few line feeds and GS V when cutPaper. Accents are dropped.
        public static byte[] BuildEscPosTicketBytes(string title, List<string> lines, int paperWidthMm, bool cutPaper)
        {
            // Any width but 58, such as 76 or 0, gets 48 columns.
            var columns = paperWidthMm == 58 ? 32 : 48;
            using var ticket = new MemoryStream();
            ticket.Write(new byte[] { 0x1B, 0x40 });
            if (!string.IsNullOrWhiteSpace(title))
            {
                ticket.Write(new byte[] { 0x1B, 0x61, 0x01, 0x1B, 0x45, 0x01 });
                WriteWrapped(ticket, title, columns);
                ticket.Write(new byte[] { 0x1B, 0x45, 0x00, 0x1B, 0x61, 0x00 });
            }

            foreach (var line in lines)
            {
                WriteWrapped(ticket, line, columns);
            }

            ticket.Write(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A });
            if (cutPaper)
            {
                ticket.Write(new byte[] { 0x1D, 0x56, 0x00 });
            }

            return ticket.ToArray();
        }

        /// <summary>
        /// FormD splits accented letters into base plus mark and the marks are removed, so "Café"
        /// prints "Cafe"; characters that don't split are replaced with '?' by Encoding.ASCII. Null
        /// prints an empty line.
        /// </summary>
        private static void WriteWrapped(Stream ticket, string text, int columns)
        {
            var plain = new string((text ?? string.Empty).Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray()).TrimEnd();
            // Twenty 7-letter words at 32 columns have spaces at 7, 15, 23 and 31, so the first
            // cut is at 31, four words; at 48 it is 47.
            while (plain.Length > columns)
            {
                // Searches backwards from index columns, so a space right at the limit still
                // allows a full-width line.
                var cut = plain.LastIndexOf(' ', columns);
                // No usable space: a hard split, so a 40-letter word at 32 columns prints 32 then
                // 8.
                if (cut <= 0)
                {
                    cut = columns;
                }

                ticket.Write(Encoding.ASCII.GetBytes(plain.Substring(0, cut).TrimEnd() + "\n"));
                // Drops the space the break fell on.
                plain = plain.Substring(cut).TrimStart();
            }

            ticket.Write(Encoding.ASCII.GetBytes(plain + "\n"));
        }

        /// <summary>
        /// Matches PRINTER_INFO_4; Unicode fits the wide entry points imported below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterInfo4
        {
            public string PrinterName;
            public string ServerName;
            public int Attributes;
        }

        /// <summary>
        /// A class, so StartDocPrinter receives DOC_INFO_1 by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo1
        {
            public string DocName;
            public string OutputFile;
            public string Datatype;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(int flags, string name, int level, IntPtr printerEnum, int bufferSize, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder buffer, ref int length);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);
    }
}
