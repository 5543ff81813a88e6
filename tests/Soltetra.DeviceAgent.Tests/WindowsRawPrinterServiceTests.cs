/*
 * Pins the ticket layout without the spooler: init and title codes, wrapping per width, accent
 * removal, the cut command, and requested-then-stored printer choice.
 */
using Soltetra.DeviceAgent.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Soltetra.DeviceAgent.Tests
{
    public class WindowsRawPrinterServiceTests
    {
        [Fact]
        public void Ticket_StartsWithInitThenCentredBoldTitle()
        {
            var bytes = WindowsRawPrinterService.BuildEscPosTicketBytes("PRUEBA", new List<string> { "Linea" }, 80, false);

            var expected = new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1B, 0x45, 0x01 }
                .Concat(Encoding.ASCII.GetBytes("PRUEBA\n"))
                .Concat(new byte[] { 0x1B, 0x45, 0x00, 0x1B, 0x61, 0x00 })
                .Concat(Encoding.ASCII.GetBytes("Linea\n"));
            // Only the prefix is compared; trailing feeds aren't checked here.
            Assert.Equal(expected, bytes.Take(expected.Count()));
        }

        [Theory]
        [InlineData(58, 32)]
        [InlineData(80, 48)]
        public void Ticket_WrapsLongLinesAtPaperColumns(int paperWidthMm, int columns)
        {
            // Twenty words of 7 letters give 159 characters, enough to wrap at both widths.
            var line = string.Join(" ", Enumerable.Repeat("palabra", 20));

            var bytes = WindowsRawPrinterService.BuildEscPosTicketBytes(null, new List<string> { line }, paperWidthMm, false);

            // Skips the 2-byte ESC @; with no title the rest is text and feeds, whose empty
            // entries are filtered out.
            var printed = Encoding.ASCII.GetString(bytes, 2, bytes.Length - 2).Split('\n').Where(l => l.Length > 0).ToList();
            Assert.All(printed, l => Assert.True(l.Length <= columns, l));
            // Each word plus space takes 8 columns, so line one ends a column short: 31 for 32, 47
            // for 48.
            Assert.Equal(columns / 8 * 8 - 1, printed[0].Length);
            // Rejoining restores the input, so breaks remove only the space.
            Assert.Equal(line, string.Join(" ", printed));
        }

        [Fact]
        public void Ticket_DropsAccents()
        {
            var bytes = WindowsRawPrinterService.BuildEscPosTicketBytes(null, new List<string> { "Año Señal Café ÁÉÍÓÚ Pingüino" }, 80, false);

            Assert.All(bytes, b => Assert.True(b < 0x80));
            Assert.Contains("Ano Senal Cafe AEIOU Pinguino\n", Encoding.ASCII.GetString(bytes));
        }

        [Fact]
        public void Ticket_CutsOnlyWhenAsked()
        {
            var lines = new List<string> { "Total: 10.00" };

            var cut = WindowsRawPrinterService.BuildEscPosTicketBytes("T", lines, 58, true);
            var uncut = WindowsRawPrinterService.BuildEscPosTicketBytes("T", lines, 58, false);

            Assert.Equal(new byte[] { 0x1D, 0x56, 0x00 }, cut.TakeLast(3));
            // 0x1D appears only in GS V here, so its absence proves no cut.
            Assert.DoesNotContain((byte)0x1D, uncut);
        }

        [Theory]
        [InlineData("  EPSON TM-T20  ", "POS-58", "EPSON TM-T20")]
        [InlineData(" ", "POS-58", "POS-58")]
        public void ResolvePrinterName_PrefersRequestedThenStored(string requested, string stored, string expected)
        {
            // Whitespace-only requests fall back to the stored name, never reaching the Windows
            // default.
            Assert.Equal(expected, new WindowsRawPrinterService().ResolvePrinterName(requested, stored));
        }
    }
}
